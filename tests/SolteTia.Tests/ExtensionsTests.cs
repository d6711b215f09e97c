/*
 * Checks how StoreAttributeKindConverter turns storage-term text into a kind and a term, and
 * checks small string, object and JSON helpers. Each is checked by example inputs and expected
 * outputs.
 */
using SolteTia.Enums;
using SolteTia.Extensions;
using System;
using System.IO;
using Xunit;

namespace SolteTia.Tests
{
    public class StoreAttributeKindConverterTests
    {
        /// <summary>
        /// Expected mappings: text starting with ПХ gives PERMANENT with term 0; mention of
        /// personnel gives BY_STAFF with its 75; plain "10 лет" gives END_OF_NEED; 11 with an
        /// article reference gives TEMPORARY; a bare 150 gives TEMPORARY with 99.
        /// </summary>
        [Theory]
        [InlineData("ПХ 10", StoreAttributeKind.PERMANENT, 0)]
        [InlineData("75 лет, по личному составу", StoreAttributeKind.BY_STAFF, 75)]
        [InlineData("10 лет", StoreAttributeKind.END_OF_NEED, 10)]
        [InlineData("11 лет (ст. 123)", StoreAttributeKind.TEMPORARY, 11)]
        [InlineData("150", StoreAttributeKind.TEMPORARY, 99)]
        public void TryParse_ReadsKindAndTerm(string text, StoreAttributeKind kind, int term)
        {
            Assert.True(StoreAttributeKindConverter.TryParse(text, out var parsedKind, out var parsedTerm));
            Assert.Equal(kind, parsedKind);
            Assert.Equal(term, parsedTerm);
        }

        [Theory]
        [InlineData("")]
        [InlineData("до минования надобности")]
        public void TryParse_RejectsTextWithoutKindOrTerm(string text)
        {
            // On failure both out values must be null, not zero or a default kind.
            Assert.False(StoreAttributeKindConverter.TryParse(text, out var kind, out var term));
            Assert.Null(kind);
            Assert.Null(term);
        }

        [Fact]
        public void GetByCaption_TakesExactCaptionOnly()
        {
            // Only the exact caption is accepted; a caption that differs in wording or case throws
            // InvalidOperationException.
            Assert.Equal("ЛС", StoreAttributeKindConverter.GetByCaption("По личному составу").GetStorageCodeV2());
            Assert.Throws<InvalidOperationException>(() => StoreAttributeKindConverter.GetByCaption("постоянное хранение"));
        }
    }

    public class StringAndObjectExtensionsTests
    {
        [Fact]
        public void IsNotFilled_ListsEmptyFieldNames()
        {
            // Null and empty both count as not filled. The names of the unfilled fields are joined
            // with ", " in field order.
            Assert.True(StringExtensions.IsNotFilled(new[] { "x", "", null }, new[] { "Логин", "Пароль", "Сервер" }, out var empty));
            Assert.Equal("Пароль, Сервер", empty);
            // When every field is filled, the result is false and the out string is empty, not
            // null.
            Assert.False(StringExtensions.IsNotFilled(new[] { "x" }, new[] { "Логин" }, out empty));
            Assert.Equal(string.Empty, empty);
        }

        [Fact]
        public void StringRules()
        {
            // Only digits survive; dashes, spaces and the Cyrillic letter are dropped.
            Assert.Equal("123", StringExtensions.RemoveNonDigit("1-2 3а"));
            var invalid = Path.GetInvalidFileNameChars()[0];
            // Each invalid character becomes an underscore. Taking the first entry of the
            // platform's own list keeps the test valid on any OS.
            Assert.Equal("a_b", ("a" + invalid + "b").RemoveInvalidFileNameChars());
        }

        [Fact]
        public void ObjectRules()
        {
            // Only a real value passes: DBNull and null give false, while 0 gives true, so zero is
            // not treated as missing.
            Assert.False(DBNull.Value.CheckOnNull());
            Assert.False(((object)null).CheckOnNull());
            Assert.True(0.CheckOnNull());
        }

        [Fact]
        public void JsonTokens_GiveDefaults_ForANonNumberOrAMissingName()
        {
            // The Delo server's answers reach the helpers as ExpandoObject (GrafProvider.ExecuteDynamicAsync).
            object source = Newtonsoft.Json.JsonConvert.DeserializeObject<System.Dynamic.ExpandoObject>(
                "{\"BAD\":\"x\"}", new Newtonsoft.Json.Converters.ExpandoObjectConverter());
            // A non-numeric value gives 0 instead of throwing, and a missing name gives a null
            // string.
            Assert.Equal(0, JsonExtensions.GetTokenValueInt(source, "BAD"));
            Assert.Null(JsonExtensions.GetTokenValueStr(source, "NONE"));
        }
    }
}
