using System;
using Newtonsoft.Json;
using Selbeto.Communication.Api.FullMessage;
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
            var read = Read($"{{\"guid\":\"{guid}\",\"date\":\"2024-01-02T03:04:05Z\",\"lang\":\"fr_FR\",\"logicalOperator\":\"or\"}}");
            Assert.Equal(guid, read.guid);
            Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc), read.date.ToUniversalTime());
            Assert.Equal(LangEnum.fr_FR, read.lang);
            Assert.Equal(LogicalOperatorEnum.Or, read.logicalOperator);
        }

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
            Assert.Equal("{\"guid\":null,\"date\":null,\"lang\":null,\"logicalOperator\":\"\"}", JsonConvert.SerializeObject(new Optionals()));

            var set = new Optionals { guid = Guid.NewGuid(), date = new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc), lang = LangEnum.ja, logicalOperator = LogicalOperatorEnum.And };
            string json = JsonConvert.SerializeObject(set);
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
            Assert.Throws<UninitializedGuidFieldException>(() => JsonConvert.SerializeObject(new Required()));
            Assert.ThrowsAny<Exception>(() => JsonConvert.DeserializeObject<Required>($"{{\"guid\":\"{Guid.Empty}\"}}"));
        }

        [Fact]
        public void MessageDeserializer_PicksEnvelopeFields()
        {
            var app = MessageDeserializer.ReadApplicationMessage("{\"type\":\"createTheme\",\"body\":{\"name\":\"Work\"}}");
            Assert.Equal("createTheme", app.Item1);
            Assert.Equal("Work", Newtonsoft.Json.Linq.JObject.Parse(app.Item2)["name"].ToString());
            Assert.Equal(Tuple.Create("requestActiveUser", ""), MessageDeserializer.ReadApplicationMessage("{\"type\":\"requestActiveUser\"}"));

            Guid id = Guid.NewGuid(), addressee = Guid.NewGuid();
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
            Assert.Equal(Tuple.Create(-1L, -1L, -1, "", Guid.Empty, Guid.Empty, ""), broadcast);
        }
    }
}
