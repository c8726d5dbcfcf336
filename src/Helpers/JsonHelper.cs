/*
 * Decodes JSON text with JavaScriptSerializer and wraps the result in the System.Web.Helpers
 * dynamic types, so callers can read objects and arrays by member name. Decode registers
 * DynamicJavaScriptConverter on its serializer. That converter only serializes: it turns a dynamic
 * object into a dictionary of its members by way of DynamicHelper, and it refuses to deserialize.
 * DynamicHelper reads members through C# runtime binder call sites, with throwing and Try
 * variants.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Web.Helpers;
using System.Web.Script.Serialization;
using Newtonsoft.Json;
namespace Brabenor.Episerver.Integration.Helpers
{
    public static class JsonHelper
    {
        public static object Decode(string input)
        {
            // A new serializer is built on each call, so no settings are shared between calls.
            var serializer = new JavaScriptSerializer();
            // Raises the length limit from its default to the largest int, so long inputs are not
            // rejected for length.
            serializer.MaxJsonLength = Int32.MaxValue;
            serializer.RegisterConverters(new[] {new DynamicJavaScriptConverter()});
            // DeserializeObject returns a Dictionary<string, object> for a JSON object and an
            // object[] for a JSON array, which WrapObject then recognizes.
            return WrapObject(serializer.DeserializeObject(input));
        }

        /// <summary>
        /// Only the top-level value is checked here. Example: "{\"a\":1}" returns a
        /// DynamicJsonObject, "[1,2]" returns a DynamicJsonArray, and "5" returns the int 5
        /// unchanged, as does "null", which gives null.
        /// </summary>
        internal static object WrapObject(object value)
        {
            var dictionary = value as IDictionary<string, object>;
            if (dictionary != null)
            {
                return new DynamicJsonObject(dictionary);
            }

            var array = value as object[];
            if (array != null)
            {
                return new DynamicJsonArray(array);
            }

            return value;
        }
    }

    /// <summary>
    /// A serializer converter that writes dynamic objects as a dictionary of their member names and
    /// values.
    /// </summary>
    internal class DynamicJavaScriptConverter : JavaScriptConverter
    {
        public override IEnumerable<Type> SupportedTypes
        {
            get
            {
                // NOTE: We're treating dynamic objects, including ExpandoObject, as plain IDictionary / IList objects
                yield return typeof(IDynamicMetaObjectProvider);
                yield return typeof(DynamicObject);
            }
        }

        public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
        {
            // NOTE: We don't implement deserialization, only serialization
            throw new NotSupportedException();
        }

        public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
        {
            // Keys are case-insensitive. If two members differ only in case, they share one key
            // and the value assigned later wins.
            var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var memberName in DynamicHelper.GetMemberNames(obj))
            {
                var memberValue = DynamicHelper.GetMemberValue(obj, memberName);
                var jsonArray = memberValue as DynamicJsonArray;
                if (jsonArray != null)
                {
                    memberValue = (object[])jsonArray;
                }
                // The indexer overwrites rather than adds, so a repeated name does not throw.
                result[memberName] = memberValue;
            }
            return result;
        }
    }

    /// <summary>
    /// Reads members of dynamic objects by name through C# runtime binder call sites. The converter
    /// uses it when serializing.
    /// </summary>
    internal static class DynamicHelper
    {
        /// <summary>
        /// Tries to get the member value via a normal CSharpGetMemberBinder, then returns the result in an 'out' parameter.
        /// </summary>
        /// <param name="obj">The object to get the value from.</param>
        /// <param name="memberName">The name of the member to get.</param>
        /// <param name="result">The 'out' value that receives the value, if successful.</param>
        /// <returns>true if the value is retrieved successfully; otherwise false.</returns>
        public static bool TryGetMemberValue(object obj, string memberName, out object result)
        {
            // Only runtime binder failures, such as a member that does not exist, become false
            // here; any other exception propagates to the caller.
            try
            {
                result = GetMemberValue(obj, memberName);
                return true;
            }
            catch(Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
            {
            }
            catch(Microsoft.CSharp.RuntimeBinder.RuntimeBinderInternalCompilerException)
            {
            }
            result = null;
            return false;
        }

        /// <summary>
        /// Tries to get the member value via the specified binder.
        /// </summary>
        /// <param name="obj">The object to get the value from.</param>
        /// <param name="binder">The dynamic member binder for the member.</param>
        /// <param name="result">Receives the value
        /// .</param>
        /// <returns>true if the value is retrieved successfully; otherwise false.</returns>
        /// <remarks>If you supply a <see cref="GetMemberBinder"/> created by the CSharp runtime binder, then this method will directly use that binder.  Otherwise, this method will create a normal CSharp member binder with the same name.</remarks>
        public static bool TryGetMemberValue(object obj, GetMemberBinder binder, out object result)
        {
            // This overload, in contrast, catches every exception and reports it as false.
            try
            {
                if (typeof(Microsoft.CSharp.RuntimeBinder.Binder).Assembly.Equals(binder.GetType().Assembly))
                {
                    result = GetMemberValue(obj, binder);
                }
                else
                {
                    result = GetMemberValue(obj, binder.Name);
                }
                return true;
            }
            catch
            {
                result = null;
                return false;
            }
        }

        /// <summary>
        /// Gets a member value using a normal CSharpGetMemberBinder.
        /// </summary>
        /// <param name="obj">The object to get the value from.</param>
        /// <param name="memberName">The name of the member to get.</param>
        /// <returns>The result.</returns>
        public static object GetMemberValue(object obj, string memberName)
        {
            // Each call builds a new call site, and DynamicHelper keeps none of them.
            var callSite = GetMemberAccessCallSite(memberName);

            return callSite.Target(callSite, obj);
        }

        /// <summary>
        /// Gets a member value using the specified binder.
        /// </summary>
        /// <param name="obj">The object to get the value from.</param>
        /// <param name="binder">The dynamic member binder for the member.</param>
        /// <returns>The result.</returns>
        public static object GetMemberValue(object obj, GetMemberBinder binder)
        {
            var callSite = GetMemberAccessCallSite(binder);

            return callSite.Target(callSite, obj);
        }

        /// <summary>
        /// Gets a <see cref="CallSite"/> for a normal CSharp member access.
        /// </summary>
        /// <param name="memberName">The name of the member to access.</param>
        /// <returns>The <see cref="CallSite"/>.</returns>
        public static System.Runtime.CompilerServices.CallSite<Func<System.Runtime.CompilerServices.CallSite, object, object>> GetMemberAccessCallSite(string memberName)
        {
            // DynamicHelper is the context type, so member accessibility is judged from this
            // class. The one CSharpArgumentInfo describes the target object.
            return GetMemberAccessCallSite(Microsoft.CSharp.RuntimeBinder.Binder.GetMember(
                Microsoft.CSharp.RuntimeBinder.CSharpBinderFlags.None, memberName, typeof(DynamicHelper),
                new[] { Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.None, null) }));
        }

        /// <summary>
        /// Gets a <see cref="CallSite"/> for a member access.
        /// </summary>
        /// <param name="binder">The <see cref="CallSiteBinder"/> to use.</param>
        /// <returns>The <see cref="CallSite"/>.</returns>
        public static System.Runtime.CompilerServices.CallSite<Func<System.Runtime.CompilerServices.CallSite, object, object>> GetMemberAccessCallSite(System.Runtime.CompilerServices.CallSiteBinder binder)
        {
            return System.Runtime.CompilerServices.CallSite<Func<System.Runtime.CompilerServices.CallSite, object, object>>.Create(binder);
        }

        /// <summary>
        /// Gets all member names from an <see cref="IDynamicMetaObjectProvider"/>.
        /// </summary>
        /// <param name="obj">The object to get the member names from.</param>
        /// <returns>The member names.</returns>
        public static IEnumerable<string> GetMemberNames(object obj)
        {
            // obj has to implement IDynamicMetaObjectProvider. For any other object the cast gives
            // null, and the next call cannot work.
            var metaObjectProvider = obj as IDynamicMetaObjectProvider;
            var parameter = System.Linq.Expressions.Expression.Parameter(typeof(object));

            // The parameter expression is only needed to build the meta object. The names come
            // from GetDynamicMemberNames, which for an ExpandoObject lists its keys.
            return metaObjectProvider.GetMetaObject(parameter).GetDynamicMemberNames();
        }
    }
}
