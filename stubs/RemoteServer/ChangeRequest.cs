// Part of the remote server stand-in: applies one of the daemon's change requests to an account's
// store and builds the reply body the daemon expects for it.
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace RemoteServer
{
    public class ChangeRequest
    {
        private const int PrivateVisibility = 1, PublicVisibility = 3, PrivateStrategy = 1, OwnerRights = 4;

        private readonly Account _account;
        private readonly JObject _body;
        private readonly JObject _situation;
        private readonly string _now;

        public ChangeRequest(Account account, JObject body, JObject replySituation)
        {
            _account = account;
            _body = body;
            _situation = replySituation;
            _now = (string)replySituation["globalDateTime"];
        }

        private string ByUser => (string)_situation["byUser"];
        private string InTheme => (string)_body["situation"]?["inTheme"];

        /// <summary>
        /// Returns the reply body, or null for a type this server does not take.
        /// </summary>
        public JObject Apply(string type, out string replyType)
        {
            replyType = type.EndsWith("e") ? type + "d" : type + "ed";
            switch (type)
            {
                case "theme:create": return CreateTheme();
                case "theme:update": return UpdateTheme();
                case "theme:delete": return DeleteTheme();
                case "selbeto:create": return CreateSelbeto();
                case "selbeto:update": return UpdateSelbeto();
                case "layoutData:update": return UpdateLayoutData();
                case "entity:publish": return Publish();
                case "entityPublishingStrategy:update": return UpdatePublishingStrategy();
                case "entity:share": return Share();
                case "entityShareRights:update": return UpdateShareRights();
                case "entity:link": return Link();
                case "entity:delete": return DeleteEntity();
                case "resource:classify": replyType = "resource:classified"; return Classify();
                case "resource:update": return UpdateResource();
                default: return null;
            }
        }

        private JObject Reply(JObject fields)
        {
            fields.AddFirst(new JProperty("situation", _situation));
            return fields;
        }

        private JObject CreateTheme()
        {
            string theme = _account.Global(_body["localUrn"]);
            string publicSpace = _account.Global(_body["publicSpace"]["localUrn"]);
            string privateSpace = _account.Global(_body["privateSpace"]["localUrn"]);
            _account.Themes[theme] = new JObject
            {
                ["urn"] = theme, ["name"] = _body["name"], ["globalCreatedAt"] = _now, ["createdByUser"] = ByUser,
                ["publicSpace"] = publicSpace, ["privateSpace"] = privateSpace,
                ["icon"] = (string)_body["icon"] ?? "", ["colour"] = _body["colour"] ?? 16777215
            };
            AddSpace(publicSpace, PublicVisibility, theme, _body["publicSpace"]);
            AddSpace(privateSpace, PrivateVisibility, theme, _body["privateSpace"]);
            _account.Intendants.Add(new JObject { ["user"] = ByUser, ["theme"] = theme, ["createdAt"] = _now });
            _situation.Remove("inTheme");
            return Reply(new JObject
            {
                ["localUrn"] = _body["localUrn"], ["urn"] = theme,
                ["publicSpaceLocalUrn"] = _body["publicSpace"]["localUrn"], ["publicSpaceUrn"] = publicSpace,
                ["privateSpaceLocalUrn"] = _body["privateSpace"]["localUrn"], ["privateSpaceUrn"] = privateSpace
            });
        }

        private void AddSpace(string urn, int visibility, string theme, JToken request)
        {
            _account.Containers[urn] = new JObject
            {
                ["urn"] = urn, ["themeSpaceVisibility"] = visibility,
                ["themeSpaceLayoutType"] = (string)request["themeSpaceLayoutType"] ?? "freespace",
                ["owner"] = theme, ["publishingStrategy"] = PrivateStrategy, ["globalCreatedAt"] = _now
            };
        }

        private JObject UpdateTheme()
        {
            JObject theme, applied = new JObject();
            if (_account.Themes.TryGetValue(InTheme, out theme))
                foreach (var field in new[] { "name", "colour", "icon" })
                {
                    if (_body[field] != null) theme[field] = _body[field];
                    applied[field] = theme[field];
                }
            return Reply(applied);
        }

        private JObject DeleteTheme()
        {
            string theme = InTheme;
            _account.Themes.Remove(theme);
            var spaces = _account.Containers.Where(c => (string)c.Value["owner"] == theme).Select(c => c.Key).ToList();
            spaces.ForEach(space => _account.Containers.Remove(space));
            _account.Intendants.RemoveAll(i => (string)i["theme"] == theme);
            RemoveStructures(s => spaces.Contains((string)s["hostContainer"]));
            foreach (var newOwner in (_body["entitiesNewOwners"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
                if (_account.Selbetos.ContainsKey(newOwner.Name)) _account.Selbetos[newOwner.Name]["owner"] = newOwner.Value;
            foreach (var orphan in _account.Selbetos.Where(s => (string)s.Value["owner"] == theme).Select(s => s.Key).ToList())
                RemoveSelbeto(orphan);
            return Reply(new JObject { ["themeLocalUrn"] = _body["themeLocalUrn"] });
        }

        private JObject CreateSelbeto()
        {
            var request = (JObject)_body["selbeto"];
            string selbeto = _account.Global(request["localUrn"]);
            var stored = new JObject
            {
                ["urn"] = selbeto, ["owner"] = InTheme, ["globalCreatedAt"] = _now, ["publishingStrategy"] = PrivateStrategy,
                ["confidential"] = request["confidential"] ?? false, ["names"] = request["names"] ?? new JObject(),
                ["icon"] = (string)request["icon"] ?? ""
            };
            if (request["visualProperties"] is JObject) stored["visualProperties"] = request["visualProperties"];
            if (!string.IsNullOrEmpty((string)request["origin"])) stored["origin"] = request["origin"];
            _account.Selbetos[selbeto] = stored;
            PutStructure(selbeto, "CREATE", InTheme);
            return Reply(new JObject
            {
                ["structure"] = new JObject { ["hostContainer"] = _body["structure"]["hostContainer"] },
                ["selbeto"] = new JObject { ["urn"] = selbeto, ["localUrn"] = request["localUrn"] }
            });
        }

        private void PutStructure(string entity, string gesture, string inTheme)
        {
            var structure = _body["structure"];
            var layout = structure["hostedEntityLayoutData"] as JObject ?? new JObject();
            var stored = new JObject
            {
                ["hostContainer"] = structure["hostContainer"], ["hostedEntity"] = entity, ["createdByUser"] = ByUser,
                ["globalCreatedAt"] = _now, ["inTheme"] = inTheme, ["gesture"] = gesture,
                ["layoutData"] = new JObject
                {
                    ["freespace"] = new JObject { ["localUpdatedAt"] = _now, ["globalUpdatedAt"] = _now, ["x"] = layout["x"] ?? 0, ["y"] = layout["y"] ?? 0 }
                }
            };
            if (!string.IsNullOrEmpty((string)_body["actingInTheNameOf"])) stored["actingInTheNameOf"] = _body["actingInTheNameOf"];
            _account.Structures[structure["hostContainer"] + "|" + entity] = stored;
        }

        private JObject UpdateSelbeto()
        {
            JObject selbeto;
            if (_account.Selbetos.TryGetValue((string)_body["urn"], out selbeto))
            {
                foreach (var field in new[] { "names", "confidential", "icon" })
                    if (_body[field] != null && _body[field].Type != JTokenType.Null) selbeto[field] = _body[field];
                if (_body["visualProperties"] is JObject) selbeto["visualProperties"] = _body["visualProperties"];
                selbeto["globalUpdatedAt"] = _now;
            }
            return Reply(new JObject { ["localUrn"] = _body["localUrn"] });
        }

        private JObject UpdateLayoutData()
        {
            JObject structure;
            if (_account.Structures.TryGetValue(_body["hostContainer"] + "|" + _body["hostedEntity"], out structure))
            {
                var freespace = (JObject)structure["layoutData"]["freespace"];
                freespace["x"] = _body["hostedEntityLayoutData"]?["x"] ?? freespace["x"];
                freespace["y"] = _body["hostedEntityLayoutData"]?["y"] ?? freespace["y"];
                freespace["globalUpdatedAt"] = _now;
            }
            return Reply(new JObject
            {
                ["hostedEntity"] = _body["hostedEntity"], ["hostContainer"] = _body["hostContainer"],
                ["hostContainerLayoutType"] = _body["hostContainerLayoutType"] ?? "freespace"
            });
        }

        private JObject EntityReply(JObject fields = null)
        {
            fields = fields ?? new JObject();
            fields.AddFirst(new JProperty("entity", _body["entity"]));
            fields["structure"] = new JObject { ["hostContainer"] = _body["structure"]?["hostContainer"] };
            return Reply(fields);
        }

        private JObject Publish()
        {
            JObject selbeto;
            if (_account.Selbetos.TryGetValue((string)_body["entity"], out selbeto) && (string)selbeto["owner"] == InTheme)
                selbeto["publishingStrategy"] = _body["publishingStrategy"];
            PutStructure((string)_body["entity"], "PUBLISH", InTheme);
            return EntityReply();
        }

        private JObject UpdatePublishingStrategy()
        {
            JObject selbeto;
            if (_account.Selbetos.TryGetValue((string)_body["entity"], out selbeto))
            {
                selbeto["publishingStrategy"] = _body["publishingStrategy"];
                if ((int)_body["publishingStrategy"] == PrivateStrategy)
                    RemoveStructures(s => (string)s["hostedEntity"] == (string)_body["entity"] && IsPublicSpace((string)s["hostContainer"]));
            }
            return EntityReply();
        }

        private bool IsPublicSpace(string container)
        {
            JObject space;
            return _account.Containers.TryGetValue(container, out space) && (int)space["themeSpaceVisibility"] == PublicVisibility;
        }

        private JObject Share()
        {
            string entity = (string)_body["entity"], sharee = (string)_body["shareeTheme"];
            bool transfer = (int)_body["rights"] == OwnerRights;
            JObject selbeto;
            if (transfer && _account.Selbetos.TryGetValue(entity, out selbeto))
            {
                selbeto["owner"] = sharee;
                selbeto["publishingStrategy"] = PrivateStrategy;
                _account.Rights.Remove(sharee + "|" + entity);
            }
            else if (!transfer)
                PutRights(sharee, entity);
            PutStructure(entity, transfer ? "TRANSFERED" : "SHARE", sharee);
            return EntityReply(new JObject { ["shareeTheme"] = sharee });
        }

        private void PutRights(string theme, string entity)
        {
            _account.Rights[theme + "|" + entity] = new JObject { ["theme"] = theme, ["entity"] = entity, ["type"] = _body["rights"], ["globalCreatedAt"] = _now };
        }

        private JObject UpdateShareRights()
        {
            PutRights((string)_body["shareeTheme"], (string)_body["entity"]);
            return EntityReply(new JObject { ["shareeTheme"] = _body["shareeTheme"] });
        }

        private JObject Link()
        {
            PutStructure((string)_body["entity"], "LINK", InTheme);
            var fields = new JObject();
            if (!string.IsNullOrEmpty((string)_body["actingInTheNameOf"])) fields["actingInTheNameOf"] = _body["actingInTheNameOf"];
            return EntityReply(fields);
        }

        private JObject DeleteEntity()
        {
            string entity = (string)_body["entity"], container = (string)_body["hostContainer"];
            JObject selbeto, space;
            // The owner theme deleting from its private space removes the entity everywhere.
            bool completeRemove = _account.Selbetos.TryGetValue(entity, out selbeto) && _account.Containers.TryGetValue(container, out space)
                && (string)space["owner"] == (string)selbeto["owner"] && (int)space["themeSpaceVisibility"] == PrivateVisibility;
            if (completeRemove)
                RemoveSelbeto(entity);
            else
                _account.Structures.Remove(container + "|" + entity);
            return Reply(new JObject
            {
                ["entityType"] = _body["entityType"], ["entity"] = entity, ["hostContainer"] = container,
                ["entityLocalUrn"] = _body["entityLocalUrn"], ["completeRemove"] = completeRemove
            });
        }

        private void RemoveSelbeto(string selbeto)
        {
            _account.Selbetos.Remove(selbeto);
            RemoveStructures(s => (string)s["hostedEntity"] == selbeto);
            foreach (var key in _account.Rights.Where(r => (string)r.Value["entity"] == selbeto).Select(r => r.Key).ToList())
                _account.Rights.Remove(key);
        }

        private void RemoveStructures(Func<JObject, bool> match)
        {
            foreach (var key in _account.Structures.Where(s => match(s.Value)).Select(s => s.Key).ToList())
                _account.Structures.Remove(key);
        }

        /// <summary>
        /// Resources are keyed by (type, accessor); a known global urn or local urn finds them too.
        /// </summary>
        private JObject Classify()
        {
            var added = new JArray();
            foreach (JObject item in (_body["add"] as JArray ?? new JArray()))
            {
                JObject resource = FindResource(item);
                if (resource == null)
                {
                    string urn = string.IsNullOrEmpty((string)item["localUrn"]) ? Guid.NewGuid().ToString() : _account.Global(item["localUrn"]);
                    resource = new JObject { ["urn"] = urn, ["type"] = item["type"], ["accessor"] = item["accessor"], ["associations"] = new JArray() };
                    if (item["storageUnits"] is JObject) resource["storageUnits"] = item["storageUnits"];
                    if (item["title"] != null) resource["title"] = item["title"];
                    _account.Resources[urn] = resource;
                }
                var associations = (JArray)resource["associations"];
                foreach (JObject association in (item["associations"] as JArray ?? new JArray()))
                {
                    associations.Where(a => (string)a["selbeto"] == (string)association["selbeto"]).ToList().ForEach(a => a.Remove());
                    associations.Add(new JObject
                    {
                        ["selbeto"] = association["selbeto"], ["createdByUser"] = ByUser, ["globalLastCreatedAt"] = _now, ["inTheme"] = association["inTheme"]
                    });
                }
                var answer = new JObject
                {
                    ["accessor"] = item["accessor"], ["type"] = item["type"],
                    ["associations"] = new JArray((item["associations"] as JArray ?? new JArray()).Select(a => new JObject { ["selbeto"] = a["selbeto"], ["inTheme"] = a["inTheme"] })),
                    ["globalUrn"] = resource["urn"]
                };
                if (!string.IsNullOrEmpty((string)item["localUrn"])) answer["localUrn"] = item["localUrn"];
                added.Add(answer);
            }

            foreach (JObject item in (_body["remove"] as JArray ?? new JArray()))
            {
                var associations = FindResource(item)?["associations"] as JArray;
                foreach (JObject association in (item["associations"] as JArray ?? new JArray()))
                    associations?.Where(a => (string)a["selbeto"] == (string)association["selbeto"]).ToList().ForEach(a => a.Remove());
            }

            _situation.Remove("inTheme");
            return Reply(new JObject { ["add"] = added, ["remove"] = new JArray() });
        }

        private JObject FindResource(JObject item)
        {
            JObject resource;
            string globalUrn = (string)item["globalUrn"], localUrn = (string)item["localUrn"];
            if (!string.IsNullOrEmpty(globalUrn) && _account.Resources.TryGetValue(globalUrn, out resource)) return resource;
            string global;
            if (!string.IsNullOrEmpty(localUrn) && _account.Globals.TryGetValue(localUrn, out global) && _account.Resources.TryGetValue(global, out resource)) return resource;
            if (!string.IsNullOrEmpty(globalUrn) && _account.Globals.TryGetValue(globalUrn, out global) && _account.Resources.TryGetValue(global, out resource)) return resource;
            return _account.Resources.Values.FirstOrDefault(r => (string)r["type"] == (string)item["type"] && (string)r["accessor"] == (string)item["accessor"]);
        }

        private JObject UpdateResource()
        {
            JObject resource;
            if (_account.Resources.TryGetValue((string)_body["globalUrn"], out resource))
                resource["title"] = _body["title"];
            return Reply(new JObject { ["title"] = _body["title"], ["globalUrn"] = _body["globalUrn"], ["type"] = _body["type"] });
        }
    }
}
