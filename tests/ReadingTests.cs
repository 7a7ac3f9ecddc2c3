/*
 * Checks the read side of the cookbook against a fresh copy of the sample database. It covers the
 * recipe-group tree and its collate definitions, recipes looked up by code, book and group, a
 * recipe's ingredients and their group formulas, templates, and the Revit and CAD parameters a
 * recipe needs. Some tests first add vertices and edges through book.Database, to show which
 * records the loaders keep or skip. Lookups that find nothing return null or an empty collection,
 * and recipe-group lookups by recipe report problems in the Errors entry of the returned
 * dictionary.
 */
using System.Collections.Generic;
using System.Linq;
using DynamoBIMCookbook;
using Xunit;

namespace DynamoBIMCookbook.Tests
{
    /// <summary>
    /// Jobs 2 to 9: reading groups, recipes, ingredients, templates and parameters.
    /// </summary>
    public class ReadingTests
    {
        [Fact]
        public void RecipeGroupsByBookAndParentHoldTheBooksTree()
        {
            Book book = Sample.Open();

            var groups = RecipeGroup.ByBook(book);

            // Walls comes before Partitions, and Partitions points back to Walls as its parent.
            Assert.Equal(new[] { "Walls", "Partitions" }, groups.Select(g => g.Name));
            Assert.Equal("Walls", groups[1].Parent.Name);
            Assert.Contains("Partitions", RecipeGroup.ByParent(groups[0]).Values.Select(g => g.Name));
        }

        [Fact]
        public void RecipeGroupLoadsItsCollateDefinitions()
        {
            Book book = Sample.Open();
            var groups = RecipeGroup.ByBook(book);

            // Collate definitions are keyed by the Index on their DefinedBy edge.
            var collate = groups[0].CollateGroup[1];
            Assert.True(collate.AutoCollate);
            Assert.Equal("Level", collate.Parameter.NameInDb);
            // The collate parameter carries its shared guid as well as its database name.
            Assert.Equal("8da04b6c-3e5f-4071-acbd-2e3f4a5b6c74", collate.Parameter.SharedGuid);
            // Partitions has no collate definitions in the sample.
            Assert.Empty(groups[1].CollateGroup);
        }

        [Fact]
        public void CollateDefinitionWithoutParameterIsLoadedOnlyWhenCollatingOnIngredientCode()
        {
            Book book = Sample.Open();
            var partitions = RecipeGroup.ByBook(book)[1];
            // Index 1 collates on ingredient code and index 2 does not; neither gets a CollatedOn
            // edge to a parameter.
            foreach (var (index, onCode) in new[] { (1, true), (2, false) })
            {
                var definition = book.Database.Create.Vertex("CollateDefinitions").Set("AutoCollate", false).Set("CollateOnIngredientCode", onCode).Run();
                book.Database.Create.Edge("DefinedBy").From(partitions.ORID).To(definition.ORID).Set("Index", index).Run();
            }

            // Nor is one collating on a parameter that uses no model parameter.
            var bare = book.Database.Create.Vertex("Parameters").Set("Name", "Bare").Run();
            var onBare = book.Database.Create.Vertex("CollateDefinitions").Set("AutoCollate", true).Set("CollateOnIngredientCode", false).Run();
            book.Database.Create.Edge("DefinedBy").From(partitions.ORID).To(onBare.ORID).Set("Index", 3).Run();
            // The CollatedOn edge runs from the definition to the parameter.
            book.Database.Create.Edge("CollatedOn").From(onBare.ORID).To(bare.ORID).Run();

            var collate = RecipeGroup.ByBook(book)[1].CollateGroup;

            // Only index 1 is kept: index 2 has neither a parameter nor ingredient-code collating,
            // and index 3's parameter is bare.
            Assert.Equal(new[] { 1 }, collate.Keys);
            // A definition that collates on ingredient code keeps a null Parameter.
            Assert.Null(collate[1].Parameter);
        }

        [Fact]
        public void RecipeGroupsByRecipeAndByRecipeAndName()
        {
            Book book = Sample.Open();
            Recipe partition = Recipe.ByCode(book, "SP100");

            var byRecipe = RecipeGroup.ByRecipe(partition);
            Assert.Equal(new[] { "Partitions" }, ((List<RecipeGroup>)byRecipe["RecipeGroups"]).Select(g => g.Name));
            Assert.Empty((List<string>)byRecipe["Errors"]);
            Assert.Equal("Partitions", RecipeGroup.ByRecipeAndName(partition, "Partitions").Name);
            // A group the recipe is not in gives null, even though Walls exists in the book.
            Assert.Null(RecipeGroup.ByRecipeAndName(partition, "Walls"));
        }

        [Fact]
        public void RecipeGroupsByRecipeOfARecipeInNoGroupGivesAnError()
        {
            Book book = Sample.Open();
            // A recipe written through InDbByJSON with ORID NEW is stored with no edge to any
            // group.
            var loose = (Recipe)Recipe.InDbByJSON(book, @"{""ORID"":""NEW"",""Name"":""Loose"",""Description"":"""",""RecipeCode"":""99"",""ParamMatchingValue"":""LOOSE"",""Remarks"":"""",""Ingredients"":[]}")["Recipe"];

            var byRecipe = RecipeGroup.ByRecipe(loose);

            Assert.Empty((List<RecipeGroup>)byRecipe["RecipeGroups"]);
            // The error names the recipe's newly assigned record id.
            Assert.Equal($"Recipe {loose.RID} is not associated to a recipe-group.", Assert.Single((List<string>)byRecipe["Errors"]));
        }

        [Fact]
        public void RecipesByCodeByBookAndByRecipeGroup()
        {
            Book book = Sample.Open();

            Assert.Equal("Concrete wall 200", Recipe.ByCode(book, "CW200").Name);
            // An unknown code gives null.
            Assert.Null(Recipe.ByCode(book, "XX"));
            var byBook = Recipe.ByBook(book);
            // Keys are sorted before comparing, so their stored order does not matter.
            Assert.Equal(new[] { "CW200", "SP100" }, byBook.Keys.OrderBy(k => k));
            Assert.Equal("Stud partition", byBook["SP100"].Single().Name);
            var partitions = RecipeGroup.ByBook(book)[1];
            // A group's recipes come back in stored order, the Placeholder included.
            Assert.Equal(new[] { "Stud partition", "Placeholder" }, Recipe.ByRecipeGroup(partitions).Select(r => r.Name));
        }

        [Fact]
        public void RecipesByBookOfTheOtherVersionAreKeyedByRecordId()
        {
            Book book = Sample.Open();

            // Unlike Recipe.ByBook, this keys recipes by record id and exposes the code as
            // MatchingValue.
            var recipes = Recipes.RecipesByBook(book);

            Assert.Equal(new[] { "#14:0", "#14:1", "#14:2" }, recipes.Keys.OrderBy(k => k));
            Assert.Equal("CW200", recipes["#14:0"].MatchingValue);
        }

        [Fact]
        public void IngredientsByRecipeCarryTheirGroupFormula()
        {
            Book book = Sample.Open();

            var ingredients = Ingredient.ByRecipe(Recipe.ByCode(book, "CW200"));

            // Ingredients follow their estimate codes, with sum for area and volume and count for
            // the wall count.
            Assert.Equal(new[] { "21.11", "21.12", "21.13" }, ingredients.Select(i => i.RecipeCode));
            Assert.Equal(new[] { "sum()", "count()", "sum()" }, ingredients.Select(i => i.GroupFormula));
        }

        [Fact]
        public void TemplateByName()
        {
            Book book = Sample.Open();

            // The Standard template is the sample record #19:0.
            Assert.Equal("#19:0", Template.ByName(book, "Standard").RID);
            Assert.Null(Template.ByName(book, "Other"));
        }

        [Fact]
        public void RevitParametersOfARecipeIncludeTheBooksAndItsGroupsParameters()
        {
            Book book = Sample.Open();
            Recipe partition = Recipe.ByCode(book, "SP100");

            // Keyed by shared guid: the book's RecipeParam first, then its group's Length, Height
            // and Level.
            var byId = RevitParameter.SharedIdByRecipe(partition);
            Assert.Equal(new[] { "RecipeParam", "Length", "Height", "Level" }, byId.Values.Select(p => p.NameInDb));
            // The database name Height maps to the Revit name Unconnected Height.
            Assert.Equal("Unconnected Height", byId["7c9f3a5b-2d4e-4f60-9bac-1d2e3f4a5b63"].NameInRevit);
            Assert.Equal("m", byId["7c9f3a5b-2d4e-4f60-9bac-1d2e3f4a5b63"].Units);
            var byName = RevitParameter.NamesByRecipe(partition);
            // NamesByRecipe keys the same parameters by their Revit names instead.
            Assert.Equal(new[] { "Assembly Code", "Length", "Unconnected Height", "Base Constraint" }, byName.Keys);
            // A recipe of another group gets none of these groups' parameters.
            Recipe screed = Recipe.ByCode(book, "SC50");
            Assert.DoesNotContain("Level", RevitParameter.SharedIdByRecipe(screed).Values.Select(p => p.NameInDb));
            Assert.DoesNotContain("Base Constraint", RevitParameter.NamesByRecipe(screed).Keys);
            // ByRecipes keys each recipe's parameters by matching value, in the order the recipes
            // are given.
            var byRecipes = RevitParameter.ByRecipes(new List<Recipe> { partition, Recipe.ByCode(book, "CW200") });
            Assert.Equal(new[] { "SP100", "CW200" }, byRecipes.Keys);
            Assert.Equal(4, byRecipes["CW200"].Count);
        }

        [Fact]
        public void RevitCADParametersByRecipeAreTheCalculationsParameters()
        {
            Book book = Sample.Open();

            // Only Length and Unconnected Height come back, keyed by shared guid.
            var parameters = RevitCADParameters.ByRecipe(Recipe.ByCode(book, "CW200"));

            Assert.Equal(new[] { "6b8e2f4a-1c3d-4e5f-8a9b-0c1d2e3f4a52", "7c9f3a5b-2d4e-4f60-9bac-1d2e3f4a5b63" }, parameters.Keys);
            var length = parameters["6b8e2f4a-1c3d-4e5f-8a9b-0c1d2e3f4a52"];
            // Length is record #12:1 of the RevitSharedParameters class.
            Assert.Equal(("#12:1", "RevitSharedParameters", "Length"), (length.ORID, length.NodeClass, length.Name));
        }

        [Fact]
        public void DictionaryFromHeadersMapsHeadersToColumns()
        {
            var columns = DictionaryHelper.DictionaryFromHeaders(new List<string> { "ORID", "Name", "Code" });

            // Each header maps to its zero-based position in the list.
            Assert.Equal(new Dictionary<string, int> { ["ORID"] = 0, ["Name"] = 1, ["Code"] = 2 }, columns);
        }
    }
}
