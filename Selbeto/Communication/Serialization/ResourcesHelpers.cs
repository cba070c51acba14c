/*
 * Classifies a resource identifier dictionary and derives a stable SHA-1 key from it.
 * GuessResourceType returns Url or File depending on the keys present. MakeSha1FromIdentifier
 * takes that type and copies only the fields that identify such a resource into a sorted
 * dictionary. It then serializes that dictionary to JSON and hashes the text with MakeSha1.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Selbeto.Data.Enums;

namespace Selbeto.Communication.Serialization
{
    public class UninitializedResourceIdentifierException : Exception
    {
        public UninitializedResourceIdentifierException()
        {
        }
    }

    public class UnknownResourceIdentifierException : Exception
    {
        public UnknownResourceIdentifierException()
        {
        }
    }

    public static class ResourcesHelpers
    {
        public static ResourceTypeEnum GuessResourceType(Dictionary<string, object> identifier)
        {
            if (identifier == null || identifier.Count == 0)
                throw new UninitializedResourceIdentifierException();

            if (identifier.ContainsKey("url") && (identifier["url"].ToString().ToLower().StartsWith("http://")
                                                  || identifier["url"].ToString().ToLower().StartsWith("https://")
                                                  || identifier["url"].ToString().ToLower().StartsWith("ftp://")
                                                  || identifier["url"].ToString().ToLower().StartsWith("sftp://")))
                return ResourceTypeEnum.Url;

            // An empty path, or a path without a storageUnit key, falls through to
            // UnknownResourceIdentifierException.
            if (identifier.ContainsKey("path") 
                && !string.IsNullOrEmpty(identifier["path"].ToString()) 
                && identifier.ContainsKey("storageUnit"))
                return ResourceTypeEnum.File;

            throw new UnknownResourceIdentifierException();
        }

        public static string MakeSha1FromIdentifier(ResourceTypeEnum resourceType, Dictionary <string, object> identifier)
        {
            // The sorted dictionary fixes key order, so equal fields always give the same JSON and
            // hash whatever order the input had. Extra keys are dropped.
            var identifyingFields = new SortedDictionary<string, object>();

            switch (resourceType)
            {
                case ResourceTypeEnum.File:
                    identifyingFields["path"] = identifier["path"];
                    identifyingFields["storageUnit"] = identifier["storageUnit"];
                    break;
                case ResourceTypeEnum.Url:
                    identifyingFields["url"] = identifier["url"];
                    break;
            }
            
            //serialize to json... Here : 
            var jsonString = JsonConvert.SerializeObject(identifyingFields);
            
            // And make a sha1 from the serialized result.
            return MakeSha1(jsonString);
        }

        public static string MakeSha1(string source)
        {
            byte[] hash;
            using (SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider())
                hash = sha1.ComputeHash(Encoding.UTF8.GetBytes(source));
            // BitConverter gives uppercase pairs such as "A9-3F", so the result is 40 uppercase
            // hex characters without dashes.
            return BitConverter.ToString(hash).Replace("-", "");
        }
    }
}
