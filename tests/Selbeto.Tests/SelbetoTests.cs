/*
 * Tests the JSON converters and message helpers of the communication layer, built on
 * Newtonsoft.Json. Two small classes carry the converters under test as field attributes:
 * Optionals for values that may be unset, and Required for a Guid that must be set. Reads go
 * through the settings from DeserializerSettings, writes through plain SerializeObject, and round
 * trips compare both sides. The last tests check how messages swap local urns for global ones and
 * how MessageDeserializer splits an envelope into a tuple.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Selbeto.Communication.Api.Common;
using Selbeto.Communication.Api.FullMessage;
using Selbeto.Communication.Api.MessageBodies;
using Selbeto.Communication.Serialization;
using Selbeto.Communication.Serialization.Converters;
using Selbeto.Data.Enums;
using Xunit;

namespace Selbeto.Tests
{
    public class SelbetoTests
    {
        public class Optionals
        {
            /// <summary>
            /// Each field takes its converter from its attribute, so no converter has to be passed
            /// to JsonConvert.
            /// </summary>
            [JsonConverter(typeof(OptionalGuidConverter))] public Guid guid;
            [JsonConverter(typeof(OptionalDateTimeConverter))] public DateTime date;
            [JsonConverter(typeof(LangEnumConverter))] public LangEnum lang;
            [JsonConverter(typeof(LogicalOperatorEnumConverter))] public LogicalOperatorEnum logicalOperator;
        }

        public class Required
        {
            [JsonConverter(typeof(RequiredGuidConverter))] public Guid guid;
        }

        private static Optionals Read(string json) =>
            JsonConvert.DeserializeObject<Optionals>(json, DeserializerSettings.GetSettingsForOptionalEnumDeserialization());

        [Fact]
        public void OptionalConverters_ReadPresentValues()
        {
            var guid = Guid.NewGuid();
            // Enum values are read from text: fr_FR gives LangEnum.fr_FR and or gives
            // LogicalOperatorEnum.Or.
            var read = Read($"{{\"guid\":\"{guid}\",\"date\":\"2024-01-02T03:04:05Z\",\"lang\":\"fr_FR\",\"logicalOperator\":\"or\"}}");
            Assert.Equal(guid, read.guid);
            // The date is compared after ToUniversalTime, because the value read may not be of UTC
            // kind.
            Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc), read.date.ToUniversalTime());
            Assert.Equal(LangEnum.fr_FR, read.lang);
            Assert.Equal(LogicalOperatorEnum.Or, read.logicalOperator);
        }

        /// <summary>
        /// A missing field, an explicit null and an empty string must all give the unset value:
        /// Guid.Empty, DateTime.MinValue or Uninitialized.
        /// </summary>
        [Theory]
        [InlineData("{}")]
        [InlineData("{\"guid\":null,\"date\":null,\"lang\":null,\"logicalOperator\":null}")]
        [InlineData("{\"guid\":\"\",\"date\":\"\",\"lang\":\"\",\"logicalOperator\":\"\"}")]
        public void OptionalConverters_ReadAbsentNullAndEmptyAsUnset(string json)
        {
            var read = Read(json);
            Assert.Equal(Guid.Empty, read.guid);
            Assert.Equal(DateTime.MinValue, read.date);
            Assert.Equal(LangEnum.Uninitialized, read.lang);
            Assert.Equal(LogicalOperatorEnum.Uninitialized, read.logicalOperator);
        }

        [Fact]
        public void OptionalConverters_WriteUnsetAsNullAndValuesBack()
        {
            // Unset values are written as null, except the logical operator, which is written as
            // an empty string.
            Assert.Equal("{\"guid\":null,\"date\":null,\"lang\":null,\"logicalOperator\":\"\"}", JsonConvert.SerializeObject(new Optionals()));

            var set = new Optionals { guid = Guid.NewGuid(), date = new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc), lang = LangEnum.ja, logicalOperator = LogicalOperatorEnum.And };
            string json = JsonConvert.SerializeObject(set);
            // The enum values are written in lowercase, ja and and, and must read back to the same
            // members.
            Assert.Contains("\"lang\":\"ja\"", json);
            Assert.Contains("\"logicalOperator\":\"and\"", json);
            var back = Read(json);
            Assert.Equal(set.guid, back.guid);
            Assert.Equal(set.date, back.date.ToUniversalTime());
            Assert.Equal(set.lang, back.lang);
            Assert.Equal(set.logicalOperator, back.logicalOperator);
        }

        [Fact]
        public void RequiredGuidConverter_RefusesEmptyGuid()
        {
            // An empty Guid fails both ways: writing throws UninitializedGuidFieldException, and
            // reading it, with no settings passed, throws some exception.
            Assert.Throws<UninitializedGuidFieldException>(() => JsonConvert.SerializeObject(new Required()));
            Assert.ThrowsAny<Exception>(() => JsonConvert.DeserializeObject<Required>($"{{\"guid\":\"{Guid.Empty}\"}}"));
        }

        [Fact]
        public void StorageUnitAndRequiredDateConverters_ReadBackWhatIsWritten()
        {
            var unit = new OptionalStorageUnitTypeConverter();
            // The storage unit converter is passed explicitly to both calls, and Dropbox must
            // survive the round trip.
            Assert.Equal(StorageUnitTypeEnum.Dropbox, JsonConvert.DeserializeObject<StorageUnitTypeEnum>(JsonConvert.SerializeObject(StorageUnitTypeEnum.Dropbox, unit), unit));

            // The fractional .678 seconds must come back as 678 milliseconds, and localDateTime
            // must keep the Utc kind.
            var situation = JsonConvert.DeserializeObject<Situation_BRCAST_SD>(
                $"{{\"byUser\":\"{Guid.NewGuid()}\",\"localDateTime\":\"2024-01-02T03:04:05.678Z\",\"globalDateTime\":\"2024-01-02T03:04:05.678Z\"}}",
                DeserializerSettings.GetSettingsForOptionalEnumDeserialization());
            Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5, 678, DateTimeKind.Utc), situation.localDateTime);
            Assert.Equal(DateTimeKind.Utc, situation.localDateTime.Kind);
        }

        [Fact]
        public void FixMissingGlobalUrns_LeaveAnAbsentOrNotYetIssuedUrnAsItIs()
        {
            Guid entity = Guid.NewGuid(), container = Guid.NewGuid(), theme = Guid.NewGuid(), global = Guid.NewGuid();

            // A theme deletion in which no entity changes owner.
            var deleteTheme = new DeleteTheme_SYNREQ_DS { situation = new Situation_SYNREQ_DS { inTheme = theme } };
            // The theme urn is listed as missing; the entity fix returns false because no entity
            // is involved, and the theme fix returns true and writes the global urn into inTheme.
            Assert.Equal(new[] { theme }, deleteTheme.GetThemesMissingGlobalUrns());
            Assert.False(deleteTheme.FixEntitiesMissingGlobalUrns(new Dictionary<Guid, Guid> { { entity, global } }));
            Assert.True(deleteTheme.FixThemesMissingGlobalUrns(new Dictionary<Guid, Guid> { { theme, global } }));
            Assert.Equal(global, deleteTheme.situation.inTheme);

            // Only the entity is in the map.
            var deleteEntity = new DeleteEntity_SYNREQ_DS { entity = entity, hostContainer = container };
            // Only mapped urns are swapped: entity becomes the global urn, and hostContainer,
            // which is not in the map, keeps its value.
            Assert.True(deleteEntity.FixEntitiesMissingGlobalUrns(new Dictionary<Guid, Guid> { { entity, global } }));
            Assert.Equal(global, deleteEntity.entity);
            Assert.Equal(container, deleteEntity.hostContainer);
            var link = new Link_SYNREQ_DS { entity = entity, structure = new CreateSelbeto_LOCRES_DA.Structure { hostContainer = container } };
            // For a link, mapping the entity alone returns false, because the host container of
            // its structure is not in the map.
            Assert.False(link.FixEntitiesMissingGlobalUrns(new Dictionary<Guid, Guid> { { entity, global } }));

            // The host container has no global urn yet, so nothing is swapped and a later try
            // finds both urns again.
            var rights = new UpdateShareRights_SYNREQ_DS { entity = entity, structure = new UpdateShareRights_LOCREQ_AD.Structure { hostContainer = container } };
            // A container mapped to Guid.Empty gives false, and the entity keeps its local urn as
            // well.
            Assert.False(rights.FixEntitiesMissingGlobalUrns(new Dictionary<Guid, Guid> { { entity, global }, { container, Guid.Empty } }));
            Assert.Equal(entity, rights.entity);
        }

        [Fact]
        public void MessageDeserializer_PicksEnvelopeFields()
        {
            // ReadApplicationMessage returns the type and the body as JSON text; without a body
            // the text is empty.
            var app = MessageDeserializer.ReadApplicationMessage("{\"type\":\"createTheme\",\"body\":{\"name\":\"Work\"}}");
            Assert.Equal("createTheme", app.Item1);
            Assert.Equal("Work", Newtonsoft.Json.Linq.JObject.Parse(app.Item2)["name"].ToString());
            Assert.Equal(Tuple.Create("requestActiveUser", ""), MessageDeserializer.ReadApplicationMessage("{\"type\":\"requestActiveUser\"}"));

            Guid id = Guid.NewGuid(), addressee = Guid.NewGuid();
            // The tuple holds sendboxMessageId, inboxMessageId, synchronizationCode, body, id,
            // addressee and token, in that order; the type is not among them.
            var server = MessageDeserializer.ReadServerMessage(
                $"{{\"type\":\"theme:created\",\"sendboxMessageId\":3,\"inboxMessageId\":5,\"synchronizationCode\":7,\"id\":\"{id}\",\"addressee\":\"{addressee}\",\"token\":\"tok\",\"body\":{{\"localUrn\":\"x\"}}}}");
            Assert.Equal(3, server.Item1);
            Assert.Equal(5, server.Item2);
            Assert.Equal(7, server.Item3);
            Assert.Equal("x", Newtonsoft.Json.Linq.JObject.Parse(server.Item4)["localUrn"].ToString());
            Assert.Equal(id, server.Item5);
            Assert.Equal(addressee, server.Item6);
            Assert.Equal("tok", server.Item7);

            var broadcast = MessageDeserializer.ReadServerMessage("{\"type\":\"theme:update\"}");
            // Absent fields fall back to -1 for the three numbers, empty text for body and token,
            // and Guid.Empty for id and addressee.
            Assert.Equal(Tuple.Create(-1L, -1L, -1, "", Guid.Empty, Guid.Empty, ""), broadcast);
        }
    }
}
