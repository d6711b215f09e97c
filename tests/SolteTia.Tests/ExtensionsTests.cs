using SolteTia.Enums;
using SolteTia.Extensions;
using System;
using System.IO;
using System.Xml.Linq;
using Xunit;

namespace SolteTia.Tests
{
    public class StoreAttributeKindConverterTests
    {
        [Theory]
        [InlineData("Постоянно", StoreAttributeKind.PERMANENT, 0)]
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
        [InlineData(null)]
        [InlineData("")]
        [InlineData("до минования надобности")]
        public void TryParse_RejectsTextWithoutKindOrTerm(string text)
        {
            Assert.False(StoreAttributeKindConverter.TryParse(text, out var kind, out var term));
            Assert.Null(kind);
            Assert.Null(term);
        }

        [Fact]
        public void Captions_RoundTripThroughGetByCaption()
        {
            foreach (var caption in StoreAttributeKindConverter.GetCaptions())
                Assert.Equal(caption, StoreAttributeKindConverter.GetByCaption(caption).GetCaption());
            Assert.Equal("ЛС", StoreAttributeKindConverter.GetByCaption("По личному составу").GetStorageCodeV2());
            Assert.Throws<InvalidOperationException>(() => StoreAttributeKindConverter.GetByCaption("постоянное хранение"));
        }
    }

    public class SentPackageResultKindConverterTests
    {
        [Fact]
        public void ValueToKey_MatchesCaptionIgnoringCase_AndThrowsOnUnknown()
        {
            Assert.Equal(SentPackageResultKind.Отклонён_системой, SentPackageResultKindConverter.ValueToKey("ПАКЕТ НЕ ПРИНЯТ (НАРУШЕНА СТРУКТУРА)"));
            Assert.Equal(4, SentPackageResultKindConverter.Descriptions.Count);
            Assert.Throws<InvalidOperationException>(() => SentPackageResultKindConverter.ValueToKey("Пакет потерян"));
        }
    }

    public class StringAndObjectExtensionsTests
    {
        [Fact]
        public void IsNotFilled_ListsEmptyFieldNames()
        {
            Assert.True(StringExtensions.IsNotFilled(new[] { "x", "", null }, new[] { "Логин", "Пароль", "Сервер" }, out var empty));
            Assert.Equal("Пароль, Сервер", empty);
            Assert.False(StringExtensions.IsNotFilled(new[] { "x" }, new[] { "Логин" }, out empty));
            Assert.Equal(string.Empty, empty);
        }

        [Fact]
        public void StringRules()
        {
            Assert.Equal("0A1B", "0a-1b".FormatGuid());
            Assert.Equal("12)", "12) Архив".GetAPCode());
            Assert.Equal("12)", "12".GetAPCode());
            Assert.Equal("123", StringExtensions.RemoveNonDigit("1-2 3а"));
            Assert.Equal("7123", StringExtensions.RemoveSmbls("+7 (123)", "() ", "+"));
            Assert.Equal("Дело", StringExtensions.OnlyCyrillicLetter("Дело №5 file"));
            Assert.Equal(5, "5".GetIntNullable());
            Assert.Null("пять".GetShortNullable());
            var invalid = Path.GetInvalidFileNameChars()[0];
            Assert.Equal("a_b", ("a" + invalid + "b").ReplaceInvalidFileNameChars("_"));
            Assert.Equal("a_b", ("a" + invalid + "b").RemoveInvalidFileNameChars());
            Assert.True(StringExtensions.EqualsCaseInsensitiveAis(" Abc ", "aBC", true));
            Assert.False(StringExtensions.EqualsCaseInsensitiveAis(" Abc ", "aBC", false));
            Assert.False(StringExtensions.EqualsCaseInsensitiveAis(null, null, true));
        }

        [Fact]
        public void ObjectRules()
        {
            Assert.False(DBNull.Value.CheckOnNull());
            Assert.False(((object)null).CheckOnNull());
            Assert.True(0.CheckOnNull());
            var fallback = new DateTime(2000, 1, 2);
            Assert.Equal(fallback, ObjectExtensions.GetDateTime("не дата", fallback));
            Assert.Equal(fallback, ObjectExtensions.GetDateTime(null, fallback));
            Assert.Equal(new DateTime(2024, 5, 6), ObjectExtensions.GetDateTime(new DateTime(2024, 5, 6)));
        }

        [Fact]
        public void DropOnDisk_WritesUtf8WithoutBom()
        {
            var path = Path.GetTempFileName();
            new XDocument(new XElement("опись", "текст")).DropOnDisk(path);
            var bytes = File.ReadAllBytes(path);
            File.Delete(path);
            Assert.NotEqual(0xEF, bytes[0]);
            Assert.Equal("текст", XDocument.Parse(System.Text.Encoding.UTF8.GetString(bytes)).Root.Value);
        }

        [Fact]
        public void JsonTokens_ReadValuesOrDefaults()
        {
            var source = Newtonsoft.Json.Linq.JObject.Parse("{\"ISN\":\"42\",\"NAME\":\"Отдел\",\"BAD\":\"x\"}");
            Assert.Equal(42, JsonExtensions.GetTokenValueInt(source, "ISN"));
            Assert.Equal(0, JsonExtensions.GetTokenValueInt(source, "BAD"));
            Assert.Equal("Отдел", JsonExtensions.GetTokenValueStr(source, "NAME"));
            Assert.Null(JsonExtensions.GetTokenValueStr(source, "NONE"));
        }
    }
}
