/*
 * Each test builds a JSON row like one from the template workbook and passes it, with the opened
 * sample book, to an InDbByJSON or ByJSON factory. It checks both the returned dictionary and the
 * records and edges left in the graph. An ORID of NEW creates a record and an existing ORID
 * updates it in place. An unknown ORID yields a record under a new ORID, which ingredients and
 * headers also report as an error. The helpers read edges back into dictionaries keyed by name or
 * code, so one assertion compares a whole set of links.
 */
using System.Collections.Generic;
using System.Linq;
using DynamoBIMCookbook;
using Orient.Client;
using Xunit;

namespace DynamoBIMCookbook.Tests
{
    /// <summary>
    /// Jobs 10 to 14: editing the book from the JSON rows of the template workbook.
    /// </summary>
    public class EditingTests
    {
        /// <summary>
        /// The placeholders {0} to {2} are filled with string.Replace, because the JSON's own
        /// braces would make string.Format throw. {2} takes the comma-joined CalculationParameters
        /// objects.
        /// </summary>
        const string AreaCalculation = @"{""ORID"":""{0}"",""Name"":""Side area"",""Description"":""Both sides"",""Formula"":""{1}"",""Parameters"":""Length;Height"",""Constants"":[],""Units"":""m2"",""CalculationParameters"":[{2}]}";

        /// <summary>
        /// Each (Variable, Parameter) pair becomes one object linking a formula variable to a
        /// parameter name; for example, (L, Length) gives ParamInFormula L and AssociatedParam
        /// Length.
        /// </summary>
        static string CalculationJSON(string ORID, string Formula, params (string Variable, string Parameter)[] Parameters) =>
            AreaCalculation.Replace("{0}", ORID).Replace("{1}", Formula)
                .Replace("{2}", string.Join(",", Parameters.Select(p => $@"{{""ParamInFormula"":""{p.Variable}"",""AssociatedParam"":""{p.Parameter}""}}")));

        /// <summary>
        /// Maps the Name of each parameter reached by a HasParameter edge from the calculation to
        /// that edge's VariableInFormula. The parameter is looked up by the edge's in RID, and
        /// ToDictionary throws if two edges reach parameters with the same name.
        /// </summary>
        static Dictionary<string, string> VariablesOf(Book Book, ORID Calculation) =>
            Sample.EdgesFrom(Book, "HasParameter", Calculation).ToDictionary(e => Book.Database.Select().From("Parameters").Where("@rid").Equals(e["in"]).ToList()[0]["Name"].ToString(), e => e["VariableInFormula"].ToString());

        [Fact]
        public void CalculationInDbByJSONCreatesACalculationWhoseParameterEdgesCarryTheirVariables()
        {
            Book book = Sample.Open();

            // Both pairs name existing parameters, so the result lists no error and each
            // HasParameter edge carries its formula variable.
            var result = Calculation.InDbByJSON(book, CalculationJSON("NEW", "2*L*H", ("L", "Length"), ("H", "Height")));

            var calculation = (Calculation)result["Calculation"];
            Assert.Empty((List<string>)result["Error"]);
            Assert.Equal("2*L*H", calculation.Formula);
            Assert.Equal(new Dictionary<string, string> { ["Length"] = "L", ["Height"] = "H" }, VariablesOf(book, calculation.ORID));
        }

        [Fact]
        public void CalculationInDbByJSONBranches()
        {
            Book book = Sample.Open();

            // #16:99 does not exist. Length is found, and the single error names only the unknown
            // parameter Nowhere.
            var missing = Calculation.InDbByJSON(book, CalculationJSON("#16:99", "L", ("L", "Length"), ("W", "Nowhere")));
            Assert.Equal("Nowhere is missing in database", Assert.Single((List<string>)missing["Error"]));

            // Updating #16:0 keeps its RID, rewrites its formula and replaces its edges: Height is
            // no longer linked and Level now carries W.
            var updated = Calculation.InDbByJSON(book, CalculationJSON("#16:0", "L*W", ("L", "Length"), ("W", "Level")));
            Assert.Empty((List<string>)updated["Error"]);
            Assert.Equal("#16:0", ((Calculation)updated["Calculation"]).RID);
            Assert.Equal("L*W", Sample.Records(book, "Calculations")[0]["Formula"]);
            Assert.Equal(new Dictionary<string, string> { ["Length"] = "L", ["Level"] = "W" }, VariablesOf(book, new ORID("#16:0")));
            // An update that names a missing parameter reports it with the same message as a
            // creation.
            var updatedMissing = Calculation.InDbByJSON(book, CalculationJSON("#16:0", "L*W", ("L", "Length"), ("W", "Nowhere")));
            Assert.Equal("Nowhere is missing in database", Assert.Single((List<string>)updatedMissing["Error"]));

            // For null JSON the Error value is compared with a plain string, not with a list as
            // above.
            Assert.Equal("JSON is null", Calculation.InDbByJSON(book, null)["Error"]);
        }

        [Fact]
        public void IngredientInDbByJSONCreatesAnIngredientLinkedToItsCalculation()
        {
            Book book = Sample.Open();

            // The calculation is matched by its name, Area. CO, RecipeCode and RI fill
            // CalculationOption, RecipeCode and RecipeCodeIndex, and the single CalculatedBy edge
            // reaches #16:0.
            var result = Ingredient.InDbByJSON(book, @"{""ORID"":""NEW"",""Name"":""Wall sides"",""Description"":""Finish"",""CO"":""%"",""RecipeCode"":""21.14"",""RI"":""1"",""Calculation"":""Area"",""Remarks"":""""}");

            var ingredient = (Ingredient)result["Ingredient"];
            Assert.Empty((List<string>)result["Errors"]);
            Assert.Equal(("21.14", "%", "1"), (ingredient.RecipeCode, ingredient.CalculationOption, ingredient.RecipeCodeIndex));
            Assert.Equal("#16:0", Assert.Single(Sample.EdgesFrom(book, "CalculatedBy", ingredient.ORID))["in"].ToString());
        }

        [Fact]
        public void IngredientInDbByJSONBranches()
        {
            Book book = Sample.Open();
            // Only the ORID and the calculation name vary between rows; the description Changed
            // shows whether an update took effect.
            string Row(string ORID, string Calculation) => $@"{{""ORID"":""{ORID}"",""Name"":""Wall area"",""Description"":""Changed"",""CO"":""%"",""RecipeCode"":""21.11"",""RI"":""1"",""Calculation"":""{Calculation}"",""Remarks"":""""}}";

            // Switching #15:0 to the Length calculation leaves exactly one CalculatedBy edge, to
            // #16:1, so the link to Area is replaced rather than added to.
            var updated = Ingredient.InDbByJSON(book, Row("#15:0", "Length"));
            Assert.Empty((List<string>)updated["Errors"]);
            Assert.Equal("Changed", Sample.Records(book, "Ingredients")[0]["Description"]);
            Assert.Equal("#16:1", Assert.Single(Sample.EdgesFrom(book, "CalculatedBy", new ORID("#15:0")))["in"].ToString());

            // An unknown ORID and an unknown calculation name give two errors, the recreation
            // first and the failed lookup second. The ingredient is still returned under a new
            // RID.
            var unknown = Ingredient.InDbByJSON(book, Row("#15:99", "Nothing"));
            Assert.NotEqual("#15:99", ((Ingredient)unknown["Ingredient"]).RID);
            Assert.Equal(new[] { "Missing ingredient in database. #15:99 should be available!, recreated", "Calculation with nme Nothing not found" }, (List<string>)unknown["Errors"]);

            // Each null input yields an Errors list with one message.
            Assert.Equal(new[] { "JSON empty" }, (List<string>)Ingredient.InDbByJSON(book, null)["Errors"]);
            Assert.Equal(new[] { "Book is null" }, (List<string>)Ingredient.InDbByJSON(null, Row("NEW", "Area"))["Errors"]);
        }

        /// <summary>
        /// Each ingredient is referenced by RecipeCode with CO % and RI 1, plus the Sequence and
        /// Discipline that belong on its Needs edge.
        /// </summary>
        static string RecipeJSON(string ORID, params (string Code, int Sequence, string Discipline)[] Ingredients) =>
            $@"{{""ORID"":""{ORID}"",""Name"":""Concrete wall 200"",""Description"":""Wall"",""RecipeCode"":""21"",""ParamMatchingValue"":""CW200"",""Remarks"":""r"",""Ingredients"":[" +
            string.Join(",", Ingredients.Select(i => $@"{{""CO"":""%"",""Ingredient"":""{i.Code}"",""RI"":""1"",""Sequence"":{i.Sequence},""Discipline"":""{i.Discipline}""}}")) + "]}";

        /// <summary>
        /// Keys each Needs edge by the RecipeCode of the ingredient it reaches and renders the
        /// edge's Sequence and Discipline as one string, for example 1 ARC.
        /// </summary>
        static Dictionary<string, string> NeedsOf(Book Book, ORID Recipe) =>
            Sample.EdgesFrom(Book, "Needs", Recipe).ToDictionary(
                e => Book.Database.Select().From("Ingredients").Where("@rid").Equals(e["in"]).ToList()[0]["RecipeCode"].ToString(),
                e => $"{e["Sequence"]} {e["Discipline"]}");

        [Fact]
        public void RecipeInDbByJSONCreatesARecipeWithItsIngredients()
        {
            Book book = Sample.Open();

            // 99.99 matches no ingredient, yet the recipe is still created, with Needs edges only
            // for 21.11 and 22.12. Error is a single string naming the missing item as CO, code
            // and RI joined by dots: %.99.99.1.
            var result = Recipe.InDbByJSON(book, RecipeJSON("NEW", ("21.11", 1, "ARC"), ("22.12", 2, "STR"), ("99.99", 3, "ARC")));

            var recipe = (Recipe)result["Recipe"];
            Assert.Equal("Cannot find Ingredient %.99.99.1", result["Error"]);
            // NEW must produce a record of its own, not reuse #14:0.
            Assert.NotEqual("#14:0", recipe.RID);
            Assert.Equal(("CW200", "r"), (recipe.MatchingValue, recipe.Remark));
            Assert.Equal(new Dictionary<string, string> { ["21.11"] = "1 ARC", ["22.12"] = "2 STR" }, NeedsOf(book, recipe.ORID));
        }

        [Fact]
        public void RecipeInDbByJSONReconcilesTheNeedsEdges()
        {
            Book book = Sample.Open();

            // 21.11 kept with a new sequence and discipline, 21.12 removed, 21.13 kept, 22.11
            // added, 99.99 missing in the book.
            var result = Recipe.InDbByJSON(book, RecipeJSON("#14:0", ("21.11", 5, "STR"), ("21.13", 3, "ARC"), ("22.11", 4, "ARC"), ("99.99", 6, "ARC")));

            Assert.Equal("Cannot find Ingredient %.99.99.1", result["Error"]);
            Assert.Equal("Wall", ((Recipe)result["Recipe"]).Description);
            // The Needs edges end up matching the JSON exactly: 21.12 lost its edge, 21.11's edge
            // now holds 5 STR, and 22.11 gained one.
            Assert.Equal(new Dictionary<string, string> { ["21.11"] = "5 STR", ["21.13"] = "3 ARC", ["22.11"] = "4 ARC" }, NeedsOf(book, new ORID("#14:0")));
            // Sequence is stored on the Needs edge, so the first ingredient record gains no
            // Sequence field.
            Assert.False(Sample.Records(book, "Ingredients")[0].ContainsKey("Sequence"));
            // ByCode finds the recipe by its matching value CW200 and sees the updated
            // description.
            Assert.Equal("Wall", Recipe.ByCode(book, "CW200").Description);
        }

        [Fact]
        public void RecipeInDbByJSONOfAnUnknownRecordCreatesItAndNullInputsGiveErrors()
        {
            Book book = Sample.Open();

            // The unknown #14:99 comes back under a new RID, and the only error reported is the
            // missing ingredient.
            var unknown = Recipe.InDbByJSON(book, RecipeJSON("#14:99", ("99.99", 1, "ARC")));
            Assert.NotEqual("#14:99", ((Recipe)unknown["Recipe"]).RID);
            Assert.Equal("Cannot find Ingredient %.99.99.1", unknown["Error"]);
            // The Recipes class holds five records once the recreated one is added.
            Assert.Equal(5, Sample.Records(book, "Recipes").Count);
            Assert.Equal("JSON is null", Recipe.InDbByJSON(book, null)["Error"]);
            // RecipeJSON with no ingredients gives an empty Ingredients array, so the null book is
            // the only cause of this error.
            Assert.Equal("Book is null", Recipe.InDbByJSON(null, RecipeJSON("NEW"))["Error"]);
        }

        /// <summary>
        /// TemplateORID is fixed to #19:0, and the Wildcard is the Code plus x; for example, 211
        /// gives 211x.
        /// </summary>
        static string HeaderJSON(string ORID, string HeaderLink, string HeaderLinkORID, string Code) =>
            $@"{{""ORID"":""{ORID}"",""HeaderLink"":""{HeaderLink}"",""HeaderLinkORID"":""{HeaderLinkORID}"",""TemplateORID"":""#19:0"",""Description"":""Header {Code}"",""Code"":""{Code}"",""Wildcard"":""{Code}x""}}";

        /// <summary>
        /// Single() fails unless exactly one edge of EdgeClass enters the header, so each call also
        /// checks that no parent link was left behind or doubled.
        /// </summary>
        static string ParentOf(Book Book, Header Header, string EdgeClass) =>
            Book.Database.Select().From(EdgeClass).Where("in").Equals(Header.ORID).ToList().Single()["out"].ToString();

        [Fact]
        public void HeaderInDbByJSONCreatesAHeaderUnderItsParentByCode()
        {
            Book book = Sample.Open();

            // HeaderLink 21 is a parent code, with - in HeaderLinkORID, and the new header lands
            // under #20:1, the header whose code is 21.
            var result = Header.InDbByJSON(book, HeaderJSON("NEW", "21", "-", "211"));

            var header = (Header)result["Headers"];
            Assert.Empty((List<string>)result["Errors"]);
            Assert.Equal(("211", "211x", "Header 211"), (header.Code, header.Wildcard, header.Description));
            Assert.Equal("#20:1", ParentOf(book, header, "RecipesHeaderChild"));
        }

        [Fact]
        public void HeaderInDbByJSONLinksRootsToTheTemplateAndChildrenToTheirParent()
        {
            Book book = Sample.Open();

            // _ in both link fields marks a root, which gets a HeaderOf edge from the template
            // #19:0.
            var root = (Header)Header.InDbByJSON(book, HeaderJSON("NEW", "_", "_", "4"))["Headers"];
            Assert.Equal("#19:0", ParentOf(book, root, "HeaderOf"));

            // A child can name its parent by RID in HeaderLink, with the parent's description in
            // HeaderLinkORID, as the exported Headers sheet lays them out.
            var child = (Header)Header.InDbByJSON(book, HeaderJSON("NEW", root.RID, root.Description, "41"))["Headers"];
            Assert.Equal(root.RID, ParentOf(book, child, "RecipesHeaderChild"));

            // An existing child made a root loses its parent link and gets the template's.
            Header.InDbByJSON(book, HeaderJSON("#20:1", "_", "_", "21"));
            Assert.Empty(book.Database.Select().From("RecipesHeaderChild").Where("in").Equals(new ORID("#20:1")).ToList());
            Assert.Single(book.Database.Select().From("HeaderOf").Where("in").Equals(new ORID("#20:1")).ToList());

            // An existing root moved under a parent loses its template link.
            Header.InDbByJSON(book, HeaderJSON("#20:3", "#20:0", "Walls and partitions", "3"));
            Assert.Empty(book.Database.Select().From("HeaderOf").Where("in").Equals(new ORID("#20:3")).ToList());
            // The fourth RecipesHeaders record is wrapped in a Header only so that ParentOf can
            // read its ORID.
            Assert.Equal("#20:0", ParentOf(book, new Header(book, null, Sample.Records(book, "RecipesHeaders")[3], false), "RecipesHeaderChild"));
        }

        [Fact]
        public void HeaderInDbByJSONErrors()
        {
            Book book = Sample.Open();

            // A parent code that matches no header gives one error naming the code. The errors are
            // compared as a whole list, so no other message may appear.
            Assert.Equal(new[] { "Parent header 77 not found." }, (List<string>)Header.InDbByJSON(book, HeaderJSON("NEW", "77", "-", "771"))["Errors"]);
            // An unknown header ORID is reported as recreated, unlike an unknown recipe.
            Assert.Equal(new[] { "Missing header in database. #20:99 should be available!, recreated" }, (List<string>)Header.InDbByJSON(book, HeaderJSON("#20:99", "_", "_", "5"))["Errors"]);
            Assert.Equal(new[] { "JSON empty" }, (List<string>)Header.InDbByJSON(book, null)["Errors"]);
        }

        /// <summary>
        /// The keys are the workbook's column titles, spaces included; {0} takes the ORID and {1}
        /// the Revit name.
        /// </summary>
        const string WidthRow = @"{""ORID"":""{0}"",""Param Name dB"":""Width"",""Param Description"":""Width of the object"",""Param Units"":""mm"",""Param Shared Guid"":""0fc26d8e-5071-4293-8edf-4a5b6c7d8e96"",""Param Name in Revit"":""{1}""}";

        [Fact]
        public void RevitParameterByJSONCreatesTheParameterAndItsSharedParameter()
        {
            Book book = Sample.Open();

            // On success Error is null rather than an empty list. The call creates the
            // RevitParameter and a Parameters record named Width, with a UsesModelParameter edge
            // from the Parameters record into the RevitParameter.
            var result = RevitParameter.ByJSON(book, WidthRow.Replace("{0}", "NEW").Replace("{1}", "Width"));

            var parameter = (RevitParameter)result["Parameter"];
            Assert.Null(result["Error"]);
            Assert.Equal(("Width", "Width", "Width of the object", "mm", "0fc26d8e-5071-4293-8edf-4a5b6c7d8e96"),
                (parameter.NameInDb, parameter.NameInRevit, parameter.Description, parameter.Units, parameter.SharedGuid));
            var uses = Assert.Single(book.Database.Select().From("UsesModelParameter").Where("in").Equals(parameter.ORID).ToList());
            Assert.Equal("Width", book.Database.Select().From("Parameters").Where("@rid").Equals(uses["out"]).ToList().Single()["Name"]);
        }

        [Fact]
        public void RevitParameterByJSONBranches()
        {
            Book book = Sample.Open();

            // Updating #12:1 keeps its RID and sets a Revit name that differs from the database
            // name. The second Parameters record is now called Width, and Parameters still holds
            // five records.
            var updated = (RevitParameter)RevitParameter.ByJSON(book, WidthRow.Replace("{0}", "#12:1").Replace("{1}", "Overall Width"))["Parameter"];
            Assert.Equal(("#12:1", "Width", "Overall Width"), (updated.RID, updated.NameInDb, updated.NameInRevit));
            Assert.Equal("Width", Sample.Records(book, "Parameters")[1]["Name"]);
            Assert.Equal(5, Sample.Records(book, "Parameters").Count);

            // The unknown #12:99 comes back as a new record, #12:5.
            var unknown = (RevitParameter)RevitParameter.ByJSON(book, WidthRow.Replace("{0}", "#12:99").Replace("{1}", "Width"))["Parameter"];
            Assert.Equal("#12:5", unknown.RID);

            var nullJSON = RevitParameter.ByJSON(book, null);
            Assert.Equal((null, "JSON is null"), (nullJSON["Parameter"], nullJSON["Error"]));
            // With a null book even the empty object {} gives an error.
            Assert.Equal("Book is null", RevitParameter.ByJSON(null, "{}")["Error"]);
        }
    }
}
