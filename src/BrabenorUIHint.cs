/*
 * A single string constant, "brabenor", used as the editor hint value on properties.
 */
namespace Brabenor.Episerver.Integration
{
    public static class BrabenorUIHint
    {
        public const string Brabenor = "brabenor";
    }
}
