/*
 * A plain data holder for scheme, id and name strings.
 */
namespace Brabenor.Episerver.Integration.ContentProviders
{
    public class BrabenorIdentifier
    {
        public string Scheme { get; set; }

        public string Id { get; set; }

        public string Name { get; set; }
    }
}
