// The host's part: Dynamo, which loads this library, is not served here, so this program calls the
// nodes as a user's graph would, on a copy of the sample cookbook database, and prints what each
// returns. Usage: dotnet run --project example [working folder]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DynamoBIMCookbook;
using Orient.Client;

// Runs the cookbook nodes in order against a fresh copy of the sample database, printing each
// result through Show and each reported error through Errors. It reads the cookbook first, then
// edits it from JSON rows. Next it logs a model, a document and two wall objects with their
// parameter values, then post-processes the model and exports files into the out folder. The steps
// share the database file and the variables book, wall, model and template, so their order
// matters: objects are logged before PostProcess, and the exports come last.
string work = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "dynamo-cookbook-example");
string output = Path.Combine(work, "out");
Directory.CreateDirectory(output);
// The copy is overwritten on every run, so edits made by earlier runs are discarded and each run
// starts from the file in the program's base directory.
File.Copy(Path.Combine(AppContext.BaseDirectory, "BIM_Cookbook.json"), Path.Combine(work, "BIM_Cookbook.json"), true);
// The ODatabase constructor reads this variable and throws when it is empty, so it must be set
// before the first node opens the database.
Environment.SetEnvironmentVariable(ODatabase.FolderSetting, work);
Console.WriteLine($"Database: {Path.Combine(work, "BIM_Cookbook.json")}");

// Pads the node name to 42 characters, left-aligned, so the values line up in one column.
void Show(string node, object value) => Console.WriteLine($"{node,-42} {value}");
void Errors(string node, object errors)
{
    // A string is an IEnumerable<char>, not an IEnumerable<string>, so the as cast gives null for
    // it and the second test wraps it in an array. Null, or any other type, prints nothing.
    var list = errors as IEnumerable<string> ?? (errors is string s ? new[] { s } : new string[0]);
    foreach (var error in list) Console.WriteLine($"{node,-42} error: {error}");
}

// Open and read the cookbook.
Book book = Book.ByName("SELLEVEL Cookbook", "localhost", 2424, "root", "", "RVT");
Show("Book.ByName", $"{book.Name} (recipe parameter {book.RecipeParameter.NameInRevit})");
Show("Book.BySelmelioForRevit", Book.BySelmelioForRevit().Name);
var groups = RecipeGroup.ByBook(book);
Show("RecipeGroup.ByBook", string.Join(", ", groups.Select(g => g.Name)));
Show("RecipeGroup.ByParent(Walls)", string.Join(", ", RecipeGroup.ByParent(groups[0]).Values.Select(g => g.Name)));
var recipes = Recipe.ByBook(book);
Show("Recipe.ByBook", string.Join(", ", recipes.Keys));
Show("Recipe.ByRecipeGroup(Partitions)", string.Join(", ", Recipe.ByRecipeGroup(groups[1]).Select(r => r.Name)));
Recipe wall = Recipe.ByCode(book, "CW200");
Show("Ingredient.ByRecipe(CW200)", string.Join(", ", Ingredient.ByRecipe(wall).Select(i => $"{i.RecipeCode} {i.Name} [{i.GroupFormula}]")));
Show("RevitParameter.SharedIdByRecipe(CW200)", string.Join(", ", RevitParameter.SharedIdByRecipe(wall).Values.Select(p => p.NameInRevit)));
Template template = Template.ByName(book, "Standard");
Show("Template.ByName", template.Name);

// Edit the cookbook from JSON rows.
var parameter = RevitParameter.ByJSON(book, @"{""ORID"":""NEW"",""Param Name dB"":""Width"",""Param Description"":""Width of the object"",""Param Units"":""m"",""Param Shared Guid"":""0fc26d8e-5071-4293-8edf-4a5b6c7d8e96"",""Param Name in Revit"":""Width""}");
// Each key must match that node's own output names, which differ between nodes (Error, Errors,
// Headers). A null result casts to null, so ?. prints an empty value instead of throwing.
Show("RevitParameter.ByJSON", ((RevitParameter)parameter["Parameter"])?.NameInDb);
Errors("RevitParameter.ByJSON", parameter["Error"]);
// CalculationParameters binds the formula symbols L and H to the parameters Length and Height.
// With L = 4 and H = 3, 2*L*H gives 24.
var calculation = Calculation.InDbByJSON(book, @"{""ORID"":""NEW"",""Name"":""Side area"",""Description"":""Both sides of the wall"",""Formula"":""2*L*H"",""Parameters"":""Length;Height"",""Constants"":[],""Units"":""m2"",""CalculationParameters"":[{""ParamInFormula"":""L"",""AssociatedParam"":""Length""},{""ParamInFormula"":""H"",""AssociatedParam"":""Height""}]}");
Show("Calculation.InDbByJSON", ((Calculation)calculation["Calculation"])?.Formula);
Errors("Calculation.InDbByJSON", calculation["Error"]);
// Calculation refers to the row written just above by its Name. RecipeCode 21.14 is the fourth
// ingredient that the recipe row below lists.
var ingredient = Ingredient.InDbByJSON(book, @"{""ORID"":""NEW"",""Name"":""Wall sides"",""Description"":""Finish on both sides"",""CO"":""%"",""RecipeCode"":""21.14"",""RI"":""1"",""Calculation"":""Side area"",""Remarks"":""""}");
Show("Ingredient.InDbByJSON", ((Ingredient)ingredient["Ingredient"])?.Name);
Errors("Ingredient.InDbByJSON", ingredient["Errors"]);
// ORID is the existing recipe's RID rather than NEW, so this row targets CW200 itself. The next
// line reads its ingredients again to show the codes after the edit.
var recipe = Recipe.InDbByJSON(book, @"{""ORID"":""" + wall.RID + @""",""Name"":""Concrete wall 200"",""Description"":""Concrete wall, 200 mm"",""RecipeCode"":""21"",""ParamMatchingValue"":""CW200"",""Remarks"":""Cast in place"",""Ingredients"":[{""CO"":""%"",""Ingredient"":""21.11"",""RI"":""1"",""Sequence"":1,""Discipline"":""ARC""},{""CO"":""%"",""Ingredient"":""21.12"",""RI"":""1"",""Sequence"":2,""Discipline"":""ARC""},{""CO"":""%"",""Ingredient"":""21.13"",""RI"":""1"",""Sequence"":3,""Discipline"":""STR""},{""CO"":""%"",""Ingredient"":""21.14"",""RI"":""1"",""Sequence"":4,""Discipline"":""ARC""}]}");
Show("Recipe.InDbByJSON", ((Recipe)recipe["Recipe"])?.Name + ": " + string.Join(", ", Ingredient.ByRecipe(wall).Select(i => i.RecipeCode)));
Errors("Recipe.InDbByJSON", recipe["Error"]);
var header = Header.InDbByJSON(book, @"{""ORID"":""NEW"",""HeaderLink"":""2"",""HeaderLinkORID"":""-"",""TemplateORID"":""-"",""Description"":""Wall finishes"",""Code"":""23"",""Wildcard"":""23x""}");
Show("Header.InDbByJSON", ((Header)header["Headers"])?.Description);
Errors("Header.InDbByJSON", header["Errors"]);

// Log a model, a document, two objects and their parameter values.
string fileGuid = "5d6e7f80-1a2b-4c3d-8e9f-a0b1c2d3e4f5";
ProcessedModel model = ProcessedModel.ByRevitModel(book, fileGuid, "Office.rvt");
Show("ProcessedModel.ByRevitModel", $"{model.CadFile} {model.RID}");
ProcessedDocument document = ProcessedDocument.ByRevitModel(book, fileGuid, "Office.rvt", "Design");
Show("ProcessedDocument.ByRevitModel", $"{document.CadFile} {document.DesignPhase} {document.RID}");
var parameters = RevitParameter.SharedIdByRecipe(wall);
// First throws when none of the recipe's parameters has this Revit name. This local function hides
// System.Guid, which is why the object id below writes System.Guid out in full.
string Guid(string nameInRevit) => parameters.Values.First(p => p.NameInRevit == nameInRevit).SharedGuid;
foreach (var (id, length, height) in new[] { ("1001", "4", "3"), ("1002", "2.5", "3") })
{
    // Each run gives each object a new GUID and the current time; only the ids 1001 and 1002 stay
    // the same from run to run.
    ProcessedObject wallObject = ProcessedObject.ByRevitModel(model, new List<Recipe> { wall }, "Design", System.Guid.NewGuid().ToString(), DateTime.Now, "designer", id);
    var values = new Dictionary<string, string>
    {
        [Guid("Assembly Code")] = "CW200", [Guid("Length")] = length, [Guid("Unconnected Height")] = height, [Guid("Base Constraint")] = "Level 1"
    };
    var stored = ProcessedParameter.ByRevitParametersAndValues(wallObject, parameters, values);
    Show("ProcessedObject.ByRevitModel", $"object {wallObject.ObjectId}: {string.Join(", ", stored.Values.Select(p => $"{p.Name}={p.Value}"))}");
}
// This is printed again after PostProcess, so the two lines can be compared.
Show("ProcessedModel.UnfinishedByBook", string.Join(", ", ProcessedModel.UnfinishedByBook(book).Select(m => m.CadFile)));

// Load the objects still to calculate, then calculate the model.
var loaded = PostProcessingObject.ByModel(model);
// The direct casts throw InvalidCastException if the node returns another type under that key.
foreach (ProcessedObject loadedObject in (List<ProcessedObject>)loaded["ProcessedObjects"])
    Show("PostProcessingObject.ByModel", $"object {loadedObject.ObjectId}: " + string.Join(", ",
        ((List<ProcessedParameter>)ProcessedParameter.ByProcessedObject(loadedObject)["ProcessedParameters"]).Select(p => $"{p.Name}={p.Value}")));
Errors("PostProcessingObject.ByModel", loaded["Errors"]);
var processed = ProcessedModel.PostProcess(model);
Show("ProcessedModel.PostProcess groups", string.Join(", ", ((List<ProcessedGroup>)processed["ProcessedGroups"]).Select(g => g.Name)));
Show("ProcessedModel.PostProcess recipes", string.Join(", ", ((List<ProcessedRecipe>)processed["ProcessedRecipes"]).Select(r => r.Name)));
Show("ProcessedModel.PostProcess ingredients", string.Join(", ", ((List<ProcessedIngredient>)processed["ProcessedIngredients"]).Select(i => i.Name)));
Errors("ProcessedModel.PostProcess", processed["Errors"]);
Show("ProcessedModel.UnfinishedByBook", string.Join(", ", ProcessedModel.UnfinishedByBook(book).Select(m => m.CadFile)));
Errors("ProcessedModel.PostProcess (again)", ProcessedModel.PostProcess(model)["Errors"]);

// Export.
string json = Path.Combine(output, "Office.json");
ProcessedModel.ExportToJSONFile(model, json);
Show("ProcessedModel.ExportToJSONFile", json);
Console.WriteLine(File.ReadAllText(json));
ProcessedModel.ExportToExcel(model, output);
// These Show lines print paths built here from expected file names, not paths returned by the
// export nodes.
Show("ProcessedModel.ExportToExcel", Path.Combine(output, "Office.xlsx"));
ProcessedModel.ExportMeetstaat(book, template, output);
Show("ProcessedModel.ExportMeetstaat", Path.Combine(output, "Meetstaat.xlsx"));
ProcessedModel.ExportTemplateToExcel(book, output);
Show("ProcessedModel.ExportTemplateToExcel", Path.Combine(output, book.Name + ".xlsx"));
