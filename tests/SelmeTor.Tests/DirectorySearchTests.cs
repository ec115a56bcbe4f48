/*
 * Tests DirectorySearch.Filter over two entries, each holding a name, a user id and an extension.
 * The query is split on any run of whitespace into tokens. An entry is kept only when every token
 * matches one of its fields, and different tokens may match different fields. Matching ignores
 * Persian versus Arabic-Indic digits, Arabic versus Persian letter forms, diacritics and case. A
 * blank or null query returns every entry.
 */
using Xunit;

namespace SelmeTor.Tests
{
    public class DirectorySearchTests
    {
        private static readonly DirectoryEntry Karimi = new("علی کریمی", "a.karimi", "123");
        private static readonly DirectoryEntry Ahmadi = new("مریم احمدی", "m.ahmadi", "456");
        private static readonly DirectoryEntry[] Directory = { Karimi, Ahmadi };

        [Fact]
        public void FindsAnEntryByNameAndExtension()
        {
            // "مریم" matches the name and the Persian digits "۴۵۶" match the ASCII extension
            // "456".
            Assert.Equal(new[] { Ahmadi }, DirectorySearch.Filter(Directory, "مریم ۴۵۶"));
        }

        [Fact]
        public void NormalisesDigitsArabicLettersAndDiacritics()
        {
            Assert.Equal(new[] { Karimi }, DirectorySearch.Filter(Directory, "۱۲۳"));
            // Arabic-Indic digits are separate code points from the Persian digits above, and both
            // fold to ASCII.
            Assert.Equal(new[] { Karimi }, DirectorySearch.Filter(Directory, "١٢٣"));
            // Arabic yeh and kaf in the query match the Persian letters in the name.
            Assert.Equal(new[] { Karimi }, DirectorySearch.Filter(Directory, "علي كريمي"));
            // The fatha and kasra marks in the query are dropped before matching.
            Assert.Equal(new[] { Karimi }, DirectorySearch.Filter(Directory, "عَلِی"));
            // The uppercase query matches the lowercase user id.
            Assert.Equal(new[] { Karimi }, DirectorySearch.Filter(Directory, "A.KARIMI"));
        }

        [Fact]
        public void EveryTokenMustMatchInAnyOrder()
        {
            // Spaces and a tab both separate tokens, and the three tokens match in any order.
            Assert.Equal(new[] { Karimi }, DirectorySearch.Filter(Directory, "123   کریمی\tعلی"));
            // "علی" matches only the first entry and "456" only the second, so no entry holds both
            // tokens.
            Assert.Empty(DirectorySearch.Filter(Directory, "علی 456"));
        }

        [Fact]
        public void BlankOrNullQueryReturnsEveryEntry()
        {
            // Assert.Equal compares the sequences item by item, so the result must also keep the
            // input order.
            Assert.Equal(Directory, DirectorySearch.Filter(Directory, " \t "));
            Assert.Equal(Directory, DirectorySearch.Filter(Directory, null!));
        }
    }
}
