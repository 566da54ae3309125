/*
 * Checks helpers from NoLIMS.SyncSide by their outputs: sex codes to gender words, with an
 * unlisted code such as X passed through, DBNull and null conversions, trimming with "[]" read as
 * empty, nullable defaults, and enum names.
 */
using System;
using NoLIMS.SyncSide;
using Xunit;

namespace Tests
{
    public class ExtensionsTests
    {
        [Fact]
        public void HelpersConvertAsTheLabExpects()
        {
            Assert.Equal("Male", "GAWECA".ConvertSLSexToGender());
            Assert.Equal("Female", "f".ConvertSLSexToGender());
            Assert.Equal("Unknown", "U".ConvertSLSexToGender());
            Assert.Equal("X", "X".ConvertSLSexToGender());

            Assert.Null(DBNull.Value.DbNullToNull());
            Assert.Equal(DBNull.Value, ((Object)null).NullToDbNull());
            Assert.True(DBNull.Value.IsDbNull());
            Assert.Equal("", "[]".ToStringFromObject());
            Assert.Equal("a", " a ".ToStringFromObject());
            Assert.Equal(7, ((Int32?)null).DefaultIfNull(7));
            Assert.Equal("Friday", DayOfWeek.Friday.EnumToString());
            // The expected message comes from the deepest exception, two levels down, not from the
            // first inner one.
            Assert.Equal("inner", new Exception("outer", new Exception("middle", new Exception("inner"))).GetInnerException().Message);
        }
    }
}
