/*
 * Each test opens the sample book with its folder and post-processes logged walls or partitions.
 * It then calls one of ProcessedModel's export methods and reads the written JSON or workbook
 * back. Calculated is the shared model: two CW200 walls on Level 1, 4 and 2.5 long and 3 high,
 * whose 21.11 area comes to 12 + 7.5 = 19.5. Rows flattens a sheet into one pipe-joined string per
 * row, so a whole exported row is compared at once, and index r of its list is sheet row r + 1.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DynamoBIMCookbook;
using Newtonsoft.Json.Linq;
using OfficeOpenXml;
using Orient.Client;
using Xunit;

namespace DynamoBIMCookbook.Tests
{
    /// <summary>
    /// Jobs 23 to 26: the exports, read back from their files.
    /// </summary>
    public class ExportTests
    {
        /// <summary>
        /// The model is post-processed before it is returned, so every export reads calculated
        /// values.
        /// </summary>
        static ProcessedModel Calculated(Book Book)
        {
            var model = Sample.LogModel(Book, "CW200", ("4", "3", "Level 1"), ("2.5", "3", "Level 1"));
            ProcessedModel.PostProcess(model);
            return model;
        }

        /// <summary>
        /// The text of each used row of a sheet, cells joined by '|'.
        /// </summary>
        static List<string> Rows(ExcelWorksheet Sheet) =>
            Enumerable.Range(1, Sheet.Dimension.End.Row).Select(r => string.Join("|",
                Enumerable.Range(1, Sheet.Dimension.End.Column).Select(c => Sheet.Cells[r, c].Value?.ToString() ?? ""))).ToList();

        [Fact]
        public void ExportToJSONFileWritesTheModelsResults()
        {
            Book book = Sample.Open(out string folder);
            // The wall count is folded by countunityvalue(): the count times the last wall's length.
            book.Database.Delete.Edge("GroupCalculatedBy").From(new ORID("#15:1")).To(new ORID("#17:1")).Run();
            book.Database.Create.Edge("GroupCalculatedBy").From(new ORID("#15:1")).To(new ORID("#17:3")).Run();
            // The description now holds a double quote and a comma, which must survive the JSON
            // round trip unchanged.
            book.Database.Update(new ORID("#14:0")).Set("Description", @"Concrete wall, 8"" thick").Run();
            var model = Calculated(book);
            string path = Path.Combine(folder, "Office.json");

            ProcessedModel.ExportToJSONFile(model, path);

            var json = (JObject)JToken.Parse(File.ReadAllText(path));
            Assert.Equal("Office.rvt", json["File"]);
            var recipe = json["ProcessedGroups"].Single()["ProcessedRecipes"].Single();
            Assert.Equal(("Walls", "CW200", @"Concrete wall, 8"" thick"), ((string)json["ProcessedGroups"][0]["Name"], (string)recipe["ParamMatchingValue"], (string)recipe["Description"]));
            // The values keep their JSON types. 19.5 and 4.875 are numbers, while the wall count 2
            // times the last length 2.5 is the string 2 x 2.5.
            Assert.Equal(new object[] { 19.5, "2 x 2.5", 4.875 }, recipe["ProcessedIngredients"].Select(i => ((JValue)i["Value"]).Value));
        }

        [Fact]
        public void ExportToExcelWritesASheetPerProcessedGroup()
        {
            Book book = Sample.Open(out string folder);
            var model = Calculated(book);

            // The workbook is named after the model's file, Office.xlsx, in the given folder.
            ProcessedModel.ExportToExcel(model, folder);

            using var package = new ExcelPackage(new FileInfo(Path.Combine(folder, "Office.xlsx")));
            var sheet = package.Workbook.Worksheets.Single();
            Assert.Equal("Walls", sheet.Name);
            var rows = Rows(sheet);
            // rows[3] is sheet row 4, the recipe line, and rows[4] is the 21.11 ingredient with
            // the area 19.5.
            Assert.Equal("|1|||CW200|21|Concrete wall, 200 mm||||Cast in place|||||", rows[3]);
            Assert.Equal("||+|||21.11|Formwork area of the wall|VH|m2|19.5||||||Length x height", rows[4]);
            Assert.Equal(7, rows.Count);
        }

        [Fact]
        public void ExportMeetstaatWritesEachIngredientUnderTheHeaderOfItsEstimateCode()
        {
            Book book = Sample.Open(out string folder);
            // The first Calculated model is only post-processed. The second also gets partition
            // 2001 and is post-processed again, and a third model holds one 4 x 3 partition. The
            // two wall models add up to 19.5 + 19.5 = 39 and 2 + 2 = 4 walls.
            Calculated(book);
            var model = Calculated(book);
            Sample.LogObject(model, "2001", Recipe.ByCode(book, "SP100"));
            ProcessedModel.PostProcess(model);
            ProcessedModel.PostProcess(Sample.LogModel(book, "SP100", ("4", "3", "Level 1")));

            ProcessedModel.ExportMeetstaat(book, Template.ByName(book, "Standard"), folder);

            using var package = new ExcelPackage(new FileInfo(Path.Combine(folder, "Meetstaat.xlsx")));
            // The first cell of each row is dropped, so rows are compared on the nine cells after
            // it.
            var rows = Rows(package.Workbook.Worksheets["Meetstaat"]).Select(r => string.Join("|", r.Split('|').Skip(1).Take(9))).ToList();
            // IndexOf gives each row's position, so the asserts check order and spacing, such as
            // the first ingredient sitting two rows below its header.
            int Row(string Text) => rows.IndexOf(Text);
            // Two models hold the same walls and two hold partitions, so their quantities add up as
            // their group formula says: the partitions' lengths 2 and 4 average to 3.
            Assert.True(Row("1||||2|Walls and partitions|||") < Row("1||||21|Concrete walls|||"));
            Assert.Equal(Row("1||||21|Concrete walls|||") + 2, Row("|+|||21.11|Formwork area of the wall|VH|m2|39"));
            Assert.Equal(Row("|+|||21.11|Formwork area of the wall|VH|m2|39") + 1, Row("|+|||21.12|Number of walls|VH|m|4"));
            Assert.Equal(Row("1||||22|Partitions|||") + 2, Row("|+|||22.11|Board area of the partition|VH|m2|16"));
            Assert.Equal(Row("|+|||22.11|Board area of the partition|VH|m2|16") + 1, Row("|+|||22.12|Length of the partition|VH|m|3"));
            // Floors comes three rows below 22.11, that is two rows below 22.12.
            Assert.Equal(Row("|+|||22.11|Board area of the partition|VH|m2|16") + 3, Row("1||||3|Floors|||"));
        }

        [Fact]
        public void ExportTemplateToExcelWritesTheBooksDefinitions()
        {
            Book book = Sample.Open(out string folder);

            ProcessedModel.ExportTemplateToExcel(book, folder);

            using var package = new ExcelPackage(new FileInfo(Path.Combine(folder, Sample.BookName + ".xlsx")));
            var sheets = package.Workbook.Worksheets;
            Assert.Equal(new[] { "Parameters", "Calculations", "Ingredients", "Recipes", "Headers" }, sheets.Select(s => s.Name));
            // A Parameters row joins a parameter with its Revit parameter, #11:1 with #12:1.
            // Calculations keep Constants and CalculationParameters as JSON text, and Recipes
            // write Sequence with a decimal point, 1.0.
            Assert.Equal("#11:1|Length|Length of the object|m|#12:1|Length|6b8e2f4a-1c3d-4e5f-8a9b-0c1d2e3f4a52", Rows(sheets["Parameters"])[2]);
            Assert.Equal(@"#16:0|Area|Length x height|L*H|Length;Height|[]|m2|[{""ParamInFormula"":""L"",""AssociatedParam"":""Length""},{""ParamInFormula"":""H"",""AssociatedParam"":""Height""}]", Rows(sheets["Calculations"])[1]);
            Assert.Equal("#15:0|%|21.11|1|Wall area|Formwork area of the wall||Area", Rows(sheets["Ingredients"])[1]);
            Assert.Equal(@"#14:1|22|SP100|Stud partition|Metal stud partition, 100 mm||[{""CO"":""%"",""Ingredient"":""22.11"",""RI"":""1"",""Sequence"":1.0,""Discipline"":""ARC""},{""CO"":""%"",""Ingredient"":""22.12"",""RI"":""1"",""Sequence"":2.0,""Discipline"":""ARC""}]", Rows(sheets["Recipes"])[2]);
            // A root header shows _ in both link columns and the template #19:0. A child shows its
            // parent's RID and description and - for the template.
            Assert.Equal("#20:0|_|_|#19:0|Walls and partitions|2|2x", Rows(sheets["Headers"])[1]);
            Assert.Equal("#20:1|#20:0|Walls and partitions|-|Concrete walls|21|21x", Rows(sheets["Headers"])[2]);

            // The header rows go back into the book unchanged.
            var headers = sheets["Headers"];
            // DictionaryFromHeaders maps each title in the first row to a zero-based column, hence
            // the +1 when reading cells.
            var columns = DictionaryHelper.DictionaryFromHeaders(Rows(headers)[0].Split('|').ToList());
            // Sheet rows 2 and 3 hold the root #20:0 and its child #20:1, which are fed back as
            // JSON keyed by column title.
            foreach (int row in new[] { 2, 3 })
            {
                var json = new JObject(columns.Select(c => new JProperty(c.Key, headers.Cells[row, c.Value + 1].Value?.ToString())));
                Assert.Empty((List<string>)Header.InDbByJSON(book, json.ToString())["Errors"]);
            }
            // After the reimport the root's only HeaderOf edge is still record #41:0 from #19:0,
            // and #20:1 has a single parent edge, from #20:0.
            var rootLink = Sample.Records(book, "HeaderOf").Single(e => e["in"].ToString() == "#20:0");
            Assert.Equal(("#41:0", "#19:0"), (rootLink.ORID.RID, rootLink["out"].ToString()));
            Assert.Equal("#20:0", Sample.Records(book, "RecipesHeaderChild").Single(e => e["in"].ToString() == "#20:1")["out"].ToString());
        }
    }
}
