// Stand-in for the maker's Braroro.Elvovia.TC.Libs.Abstractions library.
using Newtonsoft.Json;

namespace Braroro.Elvovia.TC.Libs.Abstractions.Extensions
{
    public static class ObjectExtensions
    {
        private static readonly JsonSerializerSettings cloneSettings = new JsonSerializerSettings
        {
            PreserveReferencesHandling = PreserveReferencesHandling.Objects,
            ObjectCreationHandling = ObjectCreationHandling.Replace
        };

        /// <summary>
        /// Deep copy: an object reached twice in the source is one object in the copy too.
        /// </summary>
        public static T Clone<T>(this T source)
        {
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(source, cloneSettings), cloneSettings);
        }
    }
}
