/*
 * Each test opens the sample book and edits one record or edge with the OrientDB client. It then
 * logs walls or partitions as length, height and level triples with Sample.LogModel, runs
 * ProcessedModel.PostProcess and reads back the values stored under an ingredient code. The edits
 * change the book itself, so the expected values depend on them.
 */
using System.Collections.Generic;
using System.Linq;
using DynamoBIMCookbook;
using Orient.Client;
using Xunit;

namespace DynamoBIMCookbook.Tests
{
    /// <summary>
    /// The rules PostProcess rests on: group formulas, collation and a calculation's formula.
    /// </summary>
    public class CalculationRuleTests
    {
        // Three walls, 3 high: areas 12, 7.5 and 3.
        static readonly (string, string, string)[] Walls = { ("4", "3", "Level 1"), ("2.5", "3", "Level 1"), ("1", "3", "Level 1") };

        /// <summary>
        /// Each ORID becomes the GroupCalculatedBy target of #15:0, the 21.11 ingredient, and the
        /// expected text is what areas 12, 7.5 and 3 fold to. 22.5 is their sum, #17:4 keeps the
        /// first value 12, and #17:3 gives count times last area, 3 x 3. With no group formula the
        /// stored 3 equals the last wall's area.
        /// </summary>
        [Theory]
        [InlineData("#17:0", "22.5")]
        [InlineData("#17:1", "3")]
        [InlineData("#17:2", "7.5")]
        [InlineData("#17:3", "3 x 3")]
        [InlineData("#17:4", "12")]
        [InlineData(null, "3")]
        public void GroupFormulaFoldsTheObjectsValues(string GroupFormula, string Expected)
        {
            Book book = Sample.Open();
            // The existing edge to #17:0 is deleted first, so #15:0 keeps at most the one edge
            // chosen below.
            book.Database.Delete.Edge("GroupCalculatedBy").From(new ORID("#15:0")).To(new ORID("#17:0")).Run();
            if (GroupFormula != null)
                book.Database.Create.Edge("GroupCalculatedBy").From(new ORID("#15:0")).To(new ORID(GroupFormula)).Run();

            ProcessedModel.PostProcess(Sample.LogModel(book, "CW200", Walls));

            Assert.Equal(new[] { Expected }, Sample.StoredValues(book)["21.11"]);
        }

        [Fact]
        public void AutoCollateSumsPerValueOfTheCollateParameter()
        {
            Book book = Sample.Open();

            // The level splits the walls: 12 + 7.5 = 19.5 on Level 1 and 3 on Level 2, one stored
            // value per level, with Level 1's sum listed first.
            ProcessedModel.PostProcess(Sample.LogModel(book, "CW200", ("4", "3", "Level 1"), ("1", "3", "Level 2"), ("2.5", "3", "Level 1")));

            Assert.Equal(new[] { "19.5", "3" }, Sample.StoredValues(book)["21.11"]);
        }

        [Fact]
        public void CollateWithoutAutoSumsAllObjects()
        {
            Book book = Sample.Open();
            // With AutoCollate false on #18:0 the same three walls fold into one value, 12 + 3 +
            // 7.5 = 22.5, and the level no longer splits them.
            book.Database.Update(new ORID("#18:0")).Set("AutoCollate", false).Run();

            ProcessedModel.PostProcess(Sample.LogModel(book, "CW200", ("4", "3", "Level 1"), ("1", "3", "Level 2"), ("2.5", "3", "Level 1")));

            Assert.Equal(new[] { "22.5" }, Sample.StoredValues(book)["21.11"]);
        }

        [Fact]
        public void WithoutCollationEachObjectHasItsOwnQuantity()
        {
            Book book = Sample.Open();
            // #15:4 is moved from #17:2 to #17:4. The two partitions then keep their own areas, 4
            // x 3 = 12 and 2 x 3 = 6, and their own lengths, 4 and 2.
            book.Database.Delete.Edge("GroupCalculatedBy").From(new ORID("#15:4")).To(new ORID("#17:2")).Run();
            book.Database.Create.Edge("GroupCalculatedBy").From(new ORID("#15:4")).To(new ORID("#17:4")).Run();

            ProcessedModel.PostProcess(Sample.LogModel(book, "SP100", ("4", "3", "Level 1"), ("2", "3", "Level 1")));

            // firstOf() keeps each object's own value.
            Assert.Equal(new[] { "12", "6" }, Sample.StoredValues(book)["22.11"]);
            Assert.Equal(new[] { "4", "2" }, Sample.StoredValues(book)["22.12"]);
        }

        /// <summary>
        /// #16:0's formula is replaced and #15:0's group edge removed, so the single wall's stored
        /// value is the raw result. L gives 4 and L*H gives 4 x 3 = 12. sqrt(4 - 10) takes the root
        /// of a negative number and is expected to store 0.
        /// </summary>
        [Theory]
        [InlineData("L", "4", "4")]
        [InlineData("L*H", "4", "12")]
        [InlineData("sqrt(L-10)", "4", "0")]
        public void CalculateEvaluatesTheFormulaWithTheObjectsValues(string Formula, string Length, string Expected)
        {
            Book book = Sample.Open();
            book.Database.Update(new ORID("#16:0")).Set("Formula", Formula).Run();
            book.Database.Delete.Edge("GroupCalculatedBy").From(new ORID("#15:0")).To(new ORID("#17:0")).Run();

            ProcessedModel.PostProcess(Sample.LogModel(book, "CW200", (Length, "3", "Level 1")));

            Assert.Equal(new[] { Expected }, Sample.StoredValues(book)["21.11"]);
        }

        [Fact]
        public void CalculateUsesTheCalculationsConstants()
        {
            Book book = Sample.Open();
            // Constants are stored on calculation #16:2 as a JSON array of variable and value
            // pairs, and its result lands under 21.13.
            book.Database.Update(new ORID("#16:2")).Set("Constants", @"[{""ParamInFormula"":""T"",""Value"":0.5},{""ParamInFormula"":""L"",""Value"":9}]").Run();

            ProcessedModel.PostProcess(Sample.LogModel(book, "CW200", ("4", "3", "Level 1")));

            // L is a parameter too, so the object's value replaces the constant's: 4 x 3 x 0.5.
            Assert.Equal(new[] { "6" }, Sample.StoredValues(book)["21.13"]);
        }
    }
}
