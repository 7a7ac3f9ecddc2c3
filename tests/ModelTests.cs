/*
 * Checks the logging side of the cookbook: a processed model and its documents under a book,
 * processed objects linked to recipes, parameter values stored and read back, and the
 * post-processing that calculates ingredient quantities. Each test calls Sample.Open, which copies
 * the sample database into a new temporary folder, so every test starts from the same records,
 * including fixed record ids such as #14:0 and #15:1. Most tests follow the order a graph takes:
 * log a model, log objects against recipes, store their parameter values, then call
 * ProcessedModel.PostProcess. They then inspect the returned dictionary's Errors and result lists
 * and the stored ProcessedIngredients records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DynamoBIMCookbook;
using Orient.Client;
using Xunit;

namespace DynamoBIMCookbook.Tests
{
    /// <summary>
    /// Jobs 15 to 22: logging a model, its documents, objects and parameter values, and calculating it.
    /// </summary>
    public class ModelTests
    {
        [Fact]
        public void ProcessedModelByRevitModelCreatesTheModelOnceUnderTheBook()
        {
            Book book = Sample.Open();

            var model = ProcessedModel.ByRevitModel(book, "5d6e7f80-1a2b-4c3d-8e9f-a0b1c2d3e4f5", "Office.rvt");

            Assert.Equal(("Office.rvt", "RVT", new Guid("5d6e7f80-1a2b-4c3d-8e9f-a0b1c2d3e4f5")), (model.CadFile, model.ModelType, model.FileGuid));
            // Exactly one HasPModel edge leaves the book, and its in end is the new model's record
            // id.
            Assert.Equal(model.RID, Assert.Single(Sample.EdgesFrom(book, "HasPModel", book.ORID))["in"].ToString());
            // A second call with the same guid and file name returns the same record id, so
            // logging a model twice adds no new model.
            Assert.Equal(model.RID, ProcessedModel.ByRevitModel(book, "5d6e7f80-1a2b-4c3d-8e9f-a0b1c2d3e4f5", "Office.rvt").RID);
        }

        [Fact]
        public void ProcessedDocumentByRevitModelLogsEachDocumentUnderTheBook()
        {
            Book book = Sample.Open();

            var first = ProcessedDocument.ByRevitModel(book, "5d6e7f80-1a2b-4c3d-8e9f-a0b1c2d3e4f5", "Office.rvt", "Design");
            var again = ProcessedDocument.ByRevitModel(book, "5d6e7f80-1a2b-4c3d-8e9f-a0b1c2d3e4f5", "Office.rvt", "Tender");
            var second = ProcessedDocument.ByRevitModel(book, "6e7f8091-2b3c-4d5e-9fa0-b1c2d3e4f5a6", "Annex.rvt", "Tender");

            Assert.Equal(("Office.rvt", "Design", "RVT", "ProcessedDocuments"), (first.CadFile, first.DesignPhase, first.ModelType, first.NodeClass));
            // Version is stamped with the local clock when the document is logged, and the
            // one-minute window leaves room for a slow run.
            Assert.True((DateTime.Now - first.Version).TotalMinutes < 1);
            Assert.Equal((first.RID, "Design"), (again.RID, again.DesignPhase));
            // Only two HasDocument edges exist, in logging order, so the repeated call added none.
            Assert.Equal(new[] { first.RID, second.RID }, Sample.EdgesFrom(book, "HasDocument", book.ORID).Select(e => e["in"].ToString()));
        }

        [Fact]
        public void ProcessedObjectByRevitModelLogsAnUnprocessedObjectBasedOnItsRecipes()
        {
            Book book = Sample.Open();
            // A random guid gives a model that no other step in the test shares.
            var model = ProcessedModel.ByRevitModel(book, Guid.NewGuid().ToString(), "Office.rvt");

            var pObject = ProcessedObject.ByRevitModel(model, new List<Recipe> { Recipe.ByCode(book, "CW200") }, "Design", "v1", DateTime.Now, "tester", "1001");

            Assert.Equal("1001", pObject.ObjectId);
            // A freshly logged object is not yet calculated; PostProcess later sets this flag to
            // true, as PostProcessMarksTheObjectsItCalculated checks.
            Assert.Equal(false, Sample.Records(book, "ProcessedObjects").Single()["ProcessedByCalculation"]);
            // The BasedOnRecipe edge points at #14:0, the sample record whose matching value is
            // CW200.
            Assert.Equal("#14:0", Assert.Single(Sample.EdgesFrom(book, "BasedOnRecipe", pObject.ORID))["in"].ToString());
            // With a null model the call throws rather than returning null.
            Assert.Throws<InvalidOperationException>(() => ProcessedObject.ByRevitModel(null, new List<Recipe>(), "Design", "v1", DateTime.Now, "tester", "1"));
        }

        [Fact]
        public void ProcessedParametersStoreAndReadAnObjectsValues()
        {
            Book book = Sample.Open();
            // One object, id 1001, with Length 4, Height 3 and Level 1, stored under the shared
            // guids of CW200's parameters.
            var model = Sample.LogModel(book, "CW200", ("4", "3", "Level 1"));
            // The object is loaded back from the database through PostProcessingObject.ByModel, so
            // the values below are read from a loaded object, not the one just created.
            var pObject = (ProcessedObject)((List<ProcessedObject>)PostProcessingObject.ByModel(model)["ProcessedObjects"]).Single();

            var read = ProcessedParameter.ByProcessedObject(pObject);

            Assert.Empty((List<string>)read["Errors"]);
            var values = ((List<ProcessedParameter>)read["ProcessedParameters"]).ToDictionary(p => p.Name, p => p.Value);
            // The recipe parameter holds the matching value that LogModel stores for it, CW200.
            Assert.Equal(new Dictionary<string, string> { ["RecipeParam"] = "CW200", ["Length"] = "4", ["Height"] = "3", ["Level"] = "Level 1" }, values);
            // Index 1 is the Length parameter, whose shared guid ReadingTests also shows for
            // Length.
            Assert.Equal("6b8e2f4a-1c3d-4e5f-8a9b-0c1d2e3f4a52", ((List<ProcessedParameter>)read["ProcessedParameters"])[1].SharedGuid);
        }

        [Fact]
        public void ProcessedParameterNodesForListsAndDictionaries()
        {
            Book book = Sample.Open();
            var model = ProcessedModel.ByRevitModel(book, Guid.NewGuid().ToString(), "Office.rvt");
            var recipe = Recipe.ByCode(book, "SP100");
            var parameters = RevitParameter.SharedIdByRecipe(recipe);
            // Local helper that logs a fresh object against SP100 under the same model with the
            // given id.
            ProcessedObject NewObject(string Id) => ProcessedObject.ByRevitModel(model, new List<Recipe> { recipe }, "Design", "v1", DateTime.Now, "tester", Id);
            // A value of "1" for every one of the recipe's parameters, so the set is complete.
            var values = parameters.Keys.ToDictionary(k => k, k => "1");
            var a = NewObject("1");

            Assert.Equal("7", ProcessedParameter.ByRevitParam(a, parameters.Values.First(), "7").Value);
            // One extra key that is not among the recipe's parameters makes the whole call return
            // null.
            Assert.Null(ProcessedParameter.ByRevitParametersAndValues(a, parameters, new Dictionary<string, string>(values) { ["other"] = "2" }));
            var partial = ProcessedParameter.ByRevitParametersAndValues(a, parameters, parameters.Keys.Skip(1).ToDictionary(k => k, k => "2"));
            Assert.Equal(new[] { "null", "2", "2", "2" }, partial.Values.Select(p => p.Value));
            // The three lists are paired by position, so two objects with two parameter maps and
            // two value maps give two results.
            Assert.Equal(2, ProcessedParameter.ByListOfProcessedObjects(new List<ProcessedObject> { NewObject("2"), NewObject("3") },
                new List<Dictionary<string, RevitParameter>> { parameters, parameters }, new List<Dictionary<string, string>> { values, values }).Count);
            // An object list with empty parameter and value lists throws rather than returning an
            // empty result.
            Assert.Throws<InvalidOperationException>(() => ProcessedParameter.ByListOfProcessedObjects(new List<ProcessedObject> { a },
                new List<Dictionary<string, RevitParameter>>(), new List<Dictionary<string, string>>()));
            // Maps are nested by recipe code and then by object key, and only object 4 has a value
            // map.
            var byDict = ProcessedParameter.ByDictOfProcessedObjects(
                new Dictionary<string, Dictionary<string, ProcessedObject>> { ["SP100"] = new Dictionary<string, ProcessedObject> { ["4"] = NewObject("4"), ["5"] = NewObject("5") } },
                new Dictionary<string, Dictionary<string, RevitParameter>> { ["SP100"] = parameters },
                new Dictionary<string, Dictionary<string, Dictionary<string, string>>> { ["SP100"] = new Dictionary<string, Dictionary<string, string>> { ["4"] = values } });
            // The result holds a single entry of four items, as many as SP100 has parameters.
            Assert.Equal(4, byDict.Single().Count);
        }

        [Fact]
        public void ProcessedParametersByProcessedObjectWithoutParametersGivesAnError()
        {
            Book book = Sample.Open();
            var model = ProcessedModel.ByRevitModel(book, Guid.NewGuid().ToString(), "Office.rvt");
            // The object is logged, but no parameter values are stored for it.
            var pObject = ProcessedObject.ByRevitModel(model, new List<Recipe> { Recipe.ByCode(book, "CW200") }, "Design", "v1", DateTime.Now, "tester", "1");

            var read = ProcessedParameter.ByProcessedObject(pObject);

            Assert.Empty((List<ProcessedParameter>)read["ProcessedParameters"]);
            // The error names the object's record id, and the read still returns an empty list
            // rather than null.
            Assert.Equal($"{pObject.ORID.RID} has no processed parameters in database", Assert.Single((List<string>)read["Errors"]));
        }

        [Fact]
        public void UnfinishedByBookListsTheBooksModelsWithObjectsToCalculate()
        {
            Book book = Sample.Open();
            var logged = Sample.LogModel(book, "CW200", ("4", "3", "Level 1"));
            // A second model with no objects at all.
            ProcessedModel.ByRevitModel(book, Guid.NewGuid().ToString(), "Empty.rvt");

            // Only the model with an uncalculated object is listed, so the empty model is left
            // out.
            Assert.Equal(new[] { logged.RID }, ProcessedModel.UnfinishedByBook(book).Select(m => m.RID));
            // A book opened under another name finds none of this book's models.
            Assert.Empty(ProcessedModel.UnfinishedByBook(Book.ByName("Selmelio CookBook", "localhost", 2424, "root", "", "RVT")));
        }

        [Fact]
        public void PostProcessMarksTheObjectsItCalculated()
        {
            Book book = Sample.Open();
            var model = Sample.LogModel(book, "CW200", ("4", "3", "Level 1"));
            // The first run marks every object as calculated, so the model drops off the
            // unfinished list and a second run finds nothing to do.
            ProcessedModel.PostProcess(model);

            Assert.Empty(ProcessedModel.UnfinishedByBook(book));
            // The repeat run reports the empty state through Errors rather than throwing.
            Assert.Equal(new[] { "ProcessedModel contains no unprocessed groups." }, (List<string>)ProcessedModel.PostProcess(model)["Errors"]);
            // Only the first run stored a processed group.
            Assert.Single(Sample.Records(book, "ProcessedGroups"));

            // An object logged afterwards against two recipes is calculated once for each.
            Sample.LogObject(model, "2001", Recipe.ByCode(book, "CW200"), Recipe.ByCode(book, "SP100"));
            ProcessedModel.PostProcess(model);

            // Wall area keeps 12 from the first run (4 x 3) and adds 4 for the new object (2 x 2),
            // so object 1001 is not calculated again.
            Assert.Equal(new[] { "12", "4" }, Sample.StoredValues(book)["21.11"]);
            // The same object, under SP100, gives a single partition value of 4.
            Assert.Equal(new[] { "4" }, Sample.StoredValues(book)["22.11"]);
            // After the second run no object is left with the flag false.
            Assert.All(Sample.Records(book, "ProcessedObjects"), o => Assert.Equal(true, o["ProcessedByCalculation"]));
        }

        [Fact]
        public void PostProcessCalculatesEveryIngredientOfTheModel()
        {
            Book book = Sample.Open();
            // Two walls, ids 1001 and 1002.
            var model = Sample.LogModel(book, "CW200", ("4", "3", "Level 1"), ("2.5", "3", "Level 1"));

            var result = ProcessedModel.PostProcess(model);

            Assert.Empty((List<string>)result["Errors"]);
            Assert.Equal("Walls", ((List<ProcessedGroup>)result["ProcessedGroups"]).Single().Name);
            Assert.Equal("Concrete wall 200", ((List<ProcessedRecipe>)result["ProcessedRecipes"]).Single().Name);
            // Ingredients come back in the order of their estimate codes, 21.11 to 21.13.
            Assert.Equal(new[] { "Wall area", "Wall count", "Wall volume" }, ((List<ProcessedIngredient>)result["ProcessedIngredients"]).Select(i => i.Name));
            // Area: 4 x 3 + 2.5 x 3; count of two walls; volume: (4 x 3 + 2.5 x 3) x 0.25.
            var values = Sample.StoredValues(book);
            Assert.Equal(new[] { "19.5" }, values["21.11"]);
            Assert.Equal(new[] { "2" }, values["21.12"]);
            Assert.Equal(new[] { "4.875" }, values["21.13"]);
        }

        [Fact]
        public void PostProcessGathersTheIngredientsOfEveryRecipe()
        {
            Book book = Sample.Open();
            var model = Sample.LogModel(book, "CW200", ("4", "3", "Level 1"));
            // A second object logged only against SP100, with every CW200 parameter set to 2.
            Sample.LogObject(model, "2001", Recipe.ByCode(book, "SP100"));

            var result = ProcessedModel.PostProcess(model);

            // Each recipe brings in its own group, Walls for CW200 and Partitions for SP100.
            Assert.Equal(new[] { "Walls", "Partitions" }, ((List<ProcessedGroup>)result["ProcessedGroups"]).Select(g => g.Name));
            Assert.Equal(2, ((List<ProcessedRecipe>)result["ProcessedRecipes"]).Count);
            Assert.Equal(new[] { "Wall area", "Wall count", "Wall volume", "Partition area", "Partition length" },
                ((List<ProcessedIngredient>)result["ProcessedIngredients"]).Select(i => i.Name));
            // Only the partition object gives a partition area, 2 x 2 = 4.
            Assert.Equal(new[] { "4" }, Sample.StoredValues(book)["22.11"]);
        }

        [Fact]
        public void PostProcessErrors()
        {
            Book book = Sample.Open();

            // A null model is reported through Errors rather than throwing.
            Assert.Equal(new[] { "ProcessedModel is null." }, (List<string>)ProcessedModel.PostProcess(null)["Errors"]);
            var empty = ProcessedModel.ByRevitModel(book, Guid.NewGuid().ToString(), "Empty.rvt");
            // A model with no objects gets the same message as a model whose objects were already
            // calculated.
            Assert.Equal(new[] { "ProcessedModel contains no unprocessed groups." }, (List<string>)ProcessedModel.PostProcess(empty)["Errors"]);

            // An ingredient without a calculation is reported and left out.
            book.Database.Delete.Edge("CalculatedBy").From(new ORID("#15:1")).To(new ORID("#16:1")).Run();
            var result = ProcessedModel.PostProcess(Sample.LogModel(book, "CW200", ("4", "3", "Level 1")));
            Assert.Equal(new[] { "No calculations found on ingredient #15:1" }, (List<string>)result["Errors"]);
            Assert.Equal(new[] { "Wall area", "Wall volume" }, ((List<ProcessedIngredient>)result["ProcessedIngredients"]).Select(i => i.Name));

            // A recipe without ingredients is reported, and the other recipes are still calculated.
            var model = Sample.LogModel(book, "CW200", ("4", "3", "Level 1"));
            // This object is also linked to recipe #14:2, which has no ingredients.
            Sample.LogObject(model, "3001", Recipe.ByCode(book, "None"));
            result = ProcessedModel.PostProcess(model);
            Assert.Contains("No ingredients found on recipe #14:2", (List<string>)result["Errors"]);
            // Wall count is still left out because the CalculatedBy edge removed above stays
            // removed in this book.
            Assert.Equal(new[] { "Wall area", "Wall volume" }, ((List<ProcessedIngredient>)result["ProcessedIngredients"]).Select(i => i.Name));

            // A value that is missing or not a number is reported, and its recipe's quantities are not stored.
            int stored = Sample.Records(book, "ProcessedIngredients").Count;
            // Object 1002 has an empty Height, the parameter whose guid begins 7c9f.
            result = ProcessedModel.PostProcess(Sample.LogModel(book, "CW200", ("4", "3", "Level 1"), ("2.5", "", "Level 1")));
            Assert.Contains("Value \"\" of parameter 7c9f3a5b-2d4e-4f60-9bac-1d2e3f4a5b63 on object 1002 is not a number", (List<string>)result["Errors"]);
            Assert.Equal(stored, Sample.Records(book, "ProcessedIngredients").Count);
            model = ProcessedModel.ByRevitModel(book, Guid.NewGuid().ToString(), "Bare.rvt");
            ProcessedObject.ByRevitModel(model, new List<Recipe> { Recipe.ByCode(book, "CW200") }, "Design", "v1", DateTime.Now, "tester", "4001");
            // The error names the guid of the Level parameter that Walls collates on.
            Assert.Contains("Object 4001 has no value of parameter 8da04b6c-3e5f-4071-acbd-2e3f4a5b6c74", (List<string>)ProcessedModel.PostProcess(model)["Errors"]);
        }

        [Fact]
        public void ProcessedRecipeByProcessedGroupAndObjectAddsARecipeUnderTheGroup()
        {
            Book book = Sample.Open();
            // A group returned by PostProcess already has a database record to hang the new recipe
            // on.
            var group = ((List<ProcessedGroup>)ProcessedModel.PostProcess(Sample.LogModel(book, "CW200", ("4", "3", "Level 1")))["ProcessedGroups"]).Single();

            // SP100 is added under Walls even though the book files it under Partitions, and STR
            // is stored on the edge.
            var recipe = ProcessedRecipe.ByProcessedGroupAndObject(group, Recipe.ByCode(book, "SP100"), "STR");

            // The returned recipe holds the very group object that was passed in.
            Assert.Same(group, recipe.Group);
            // Last is taken because the group already has a HasPRecipe edge for CW200 from
            // PostProcess.
            var edge = Sample.EdgesFrom(book, "HasPRecipe", group.ORID).Last();
            Assert.Equal((recipe.RID, "STR"), (edge["in"].ToString(), edge["Discipline"]));
            // The stored record copies the recipe's matching value.
            Assert.Equal("SP100", Sample.Records(book, "ProcessedRecipes").Last()["ParamMatchingValue"]);
        }

        [Fact]
        public void PostProcessingObjectByModelLoadsTheUnprocessedObjects()
        {
            Book book = Sample.Open();
            var model = Sample.LogModel(book, "CW200", ("4", "3", "Level 1"), ("2.5", "3", "Level 1"));
            // An object logged with no recipes at all.
            ProcessedObject.ByRevitModel(model, new List<Recipe>(), "Design", "v1", DateTime.Now, "tester", "orphan");

            var loaded = PostProcessingObject.ByModel(model);

            // Only the two objects that have a recipe are loaded, and the orphan is skipped.
            Assert.Equal(new[] { "1001", "1002" }, ((List<ProcessedObject>)loaded["ProcessedObjects"]).Select(o => o.ObjectId));
            string orphan = Sample.Records(book, "ProcessedObjects").Last().ORID.RID;
            // The orphan, the last ProcessedObjects record, is reported by its record id.
            Assert.Equal($"{orphan} has no recipe in database", Assert.Single((List<string>)loaded["Errors"]));
        }
    }
}
