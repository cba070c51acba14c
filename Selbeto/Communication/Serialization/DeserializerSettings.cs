/*
 * Builds two JsonSerializerSettings objects on first request, caches them, and hands the same
 * instance to every later caller, so changing a returned object changes it for all callers. Both
 * settings reject JSON members that the target type lacks.
 */
using Newtonsoft.Json;

namespace Selbeto.Communication.Serialization
{
public static class DeserializerSettings
{
private static JsonSerializerSettings _settings = null;

        public static JsonSerializerSettings GetSettings()
        {
            if (_settings == null)
            {
                // General settings: null values are skipped, and values equal to their default are
                // left out.
                _settings = new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    MissingMemberHandling = MissingMemberHandling.Error,
                    DefaultValueHandling = DefaultValueHandling.Ignore
                };
            }
            return _settings;
        }
    
        private static JsonSerializerSettings _enumSettings = null;
        public static JsonSerializerSettings GetSettingsForOptionalEnumDeserialization()
        {
            if (_enumSettings == null)
            {
                // Settings for optional enums: nulls are kept and passed on rather than skipped,
                // and members missing from the JSON receive their default values.
                _enumSettings = new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Include,
                    MissingMemberHandling = MissingMemberHandling.Error,
                    DefaultValueHandling = DefaultValueHandling.Populate
                };
            }
            return _enumSettings;
        }
    }
}
