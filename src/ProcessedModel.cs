/*
 * Records each CAD model that has been processed into a book as a database vertex, runs the
 * calculation pass over that model's unprocessed objects, and exports stored results to JSON or
 * Excel. ByRevitModel finds or creates the model vertex under the book. PostProcess walks from the
 * model to its objects, recipes and recipe groups, builds processed groups, recipes, objects,
 * parameters and ingredients, stores each calculated ingredient, and only then marks the objects
 * processed. The export methods do not reuse in-memory results; they re-read the stored processed
 * groups, recipes and ingredients through their edges. ExportMeetstaat and ExportTemplateToExcel
 * read book-wide data instead of a single model.
 */
using Autodesk.DesignScript.Runtime;
using Orient.Client;
using Orient.Client.API.Query.Interfaces;
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Newtonsoft.Json;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using OfficeOpenXml.Style.XmlAccess;
using System.Drawing;

namespace DynamoBIMCookbook
{
    /// <summary>
    /// Wraps one model vertex held in the inherited _vertex field. Each property reads its field
    /// from that vertex on every access, so a vertex created with a null owner leaves these getters
    /// with nothing to read.
    /// </summary>
    public class ProcessedModel : baseItem
    {
        public Guid FileGuid
        {
            // The GUID is stored as text, because the creating constructor sets it from a string,
            // and it is parsed on each read. A stored value that is not a valid GUID makes
            // Guid.Parse throw FormatException.
            get { return Guid.Parse(_vertex[PropertyNames.FileGuid].ToString()); }
        }

        public string CadFile
        {
            get { return _vertex[PropertyNames.CADFile].ToString(); }
        }

        /// <summary>
        /// Copied from the owning book's _modelType when the vertex is created; it is not
        /// recomputed afterwards.
        /// </summary>
        public string ModelType
        {
            get { return _vertex[PropertyNames.ModelType].ToString(); }
        }

        /// <summary>
        /// Wraps a vertex that already exists; nothing is written to the database.
        /// </summary>
        [IsVisibleInDynamoLibrary(false)]
        internal ProcessedModel(Book Owner, ODocument Vertex) : base(Owner, Vertex)
        {
        }

        /// <summary>
        /// Creates the PModel vertex with its file, GUID and model type, then links it from the
        /// book with a HasPModel edge. The vertex must be run before the edge is made, because the
        /// edge needs the new vertex's ORID. With a null owner nothing is written and _vertex stays
        /// null.
        /// </summary>
        [IsVisibleInDynamoLibrary(false)]
        internal ProcessedModel(Book Owner, String ModelFile, String FileGuid) : base(Owner)
        {
            _vertex = null;
            if (Owner != null)
            {
                IOCreateVertex processedObject = Owner.Database.Create.Vertex(VertexClassNames.PModel);
                processedObject.Set(PropertyNames.CADFile, ModelFile);
                processedObject.Set(PropertyNames.FileGuid, FileGuid);
                processedObject.Set(PropertyNames.ModelType, Owner._modelType.ToString());
                // Run stores the vertex and returns the stored document; its ORID is the target of
                // the edge created next.
                _vertex = processedObject.Run();
                Owner.Database.Create.Edge(EdgeClassNames.HasPModel).From(Owner.ORID).To(_vertex.ORID).Run();
            }
        }

        /// <summary>
        /// Get-or-create by file GUID. The query traverses HasPModel edges out of the book and
        /// keeps records whose FileGuid field equals the given text. If nothing matches, a new
        /// vertex is created and ModelFileName is used. If anything matches, the first match is
        /// wrapped and ModelFileName is ignored. A null Book throws InvalidOperationException
        /// before any query runs.
        /// </summary>
        public static ProcessedModel ByRevitModel(Book Book, string FileGuid, string ModelFileName)
        {
            if (Book == null)
            {
                throw new InvalidOperationException("Book is null");
            }
            // Escapes the GUID so it can sit inside a double-quoted query literal. Backslashes are
            // doubled first, so the backslashes added for quotes are not doubled again: a"b\c
            // becomes a\"b\\c. A null GUID stays null, and string concatenation turns it into an
            // empty literal in the query.
            string escapedGuid = FileGuid == null ? null : FileGuid.Replace("\\", "\\\\").Replace("\"", "\\\"");
            // The query has the shape: select from (traverse out("HasPModel") from #book) where
            // FileGuid ="guid". The traverse result also contains the book itself, but the
            // FileGuid filter excludes it unless the book carries a matching field.
            string query = @"select from (traverse out(""" + EdgeClassNames.HasPModel + @""") from " + Book.RID + @")  where " + PropertyNames.FileGuid + @" =""" + escapedGuid + @"""";
            List<ODocument> documents = Book.Database.Query(query);

            // With zero matches, a new model is created under the book. Several matches are not
            // treated as an error; only documents[0] is used.
            if (documents.Count == 0)
            {
                return new ProcessedModel(Book, ModelFileName, FileGuid);
            }
            else
            {
                return new ProcessedModel(Book, documents[0]);
            }
        }

        /// <summary>
        /// Returns the models of this book that still have at least one object with Processed =
        /// false. The query starts from those unprocessed objects and walks back over HasPObject to
        /// their models. A null Book throws NullReferenceException when Book.RID is read.
        /// </summary>
        public static List<ProcessedModel> UnfinishedByBook(Book Book)
        {
            //Get the non processed objects of the models hanging off this book over HasPModel
            string query = CRUD.Select(CRUD.Traverse(Book.RID, new List<string>() { EdgeClassNames.HasPModel, EdgeClassNames.HasPObject }, true, false), PropertyNames.Processed + " = false", true);
            //From those objects again traverse till recipe and get all pmodels
            query = CRUD.Traverse(query, new List<string>() { EdgeClassNames.HasPObject }, false, true);
            //only select the models
            query = @"select expand(DISTINCT(@RID)) from (" + query + @") where @class=""" + VertexClassNames.PModel + @"""";

            // DISTINCT on @RID returns a model only once, even when it is reached from many
            // unprocessed objects.
            List<ODocument> documents = Book.Database.Query(query);
            List<ProcessedModel> list = new List<ProcessedModel>();
            foreach (ODocument document in documents)
            {
                // Repeats the class filter from the query, so only PModel records are wrapped and
                // any other record in the result is skipped.
                if(document.OClassName == VertexClassNames.PModel)
                {
                    ProcessedModel processedModel = new ProcessedModel(Book, document);
                    list.Add(processedModel);
                }
            }
            return list;
        }

        /// <summary>
        /// The MultiReturn names are the keys of the returned dictionary, one output port each.
        /// Missing objects, parameters, ingredients and calculations, a null model and
        /// FormatException from a recipe calculation are collected in Errors instead of being
        /// thrown. Any other exception, such as one from a query or from StoreInDb, ends the pass
        /// before any object is marked processed.
        /// </summary>
        [MultiReturn(new[] { "ProcessedGroups", "ProcessedRecipes", "ProcessedIngredients", "Errors" })]
        public static Dictionary<string, object> PostProcess(ProcessedModel Model)
        {
            //Log all errors, or show them as warning. Better safe than sorry
            List<string> errors = new List<string>();

            // The result lists start empty and are returned on every path, so each output is at
            // least an empty list, never null.
            List<ProcessedRecipe> processedRecipes = new List<ProcessedRecipe>();
            List<ProcessedGroup> processedGroups = new List<ProcessedGroup>();
            List<ProcessedIngredient> processedIngredients = new List<ProcessedIngredient>();

            if (Model != null)
            {
                // The loaded calculations are the pool that ingredients are matched against by
                // ORID further down.
                List<Calculation> calculations = Calculation.ByModel(Model);
                // ToDictionary throws if two calculations share a name; a model without
                // calculations has none to map.
                Dictionary<string, Calculation> calculationsDictionary = calculations?.ToDictionary(x => x.Name, x => x);

                //Get all unprocessed objects in model through group -> recipe -> PObject 
                string query = CRUD.Traverse(Model.RID, EdgeClassNames.HasPObject, true, false);
                query = CRUD.Select(query, PropertyNames.Processed + " = false", true);
                // From the unprocessed objects, this follows BasedOnRecipe edges to the recipes
                // they are based on and keeps only Recipe records. The next step then crosses
                // HasRecipe edges to reach the recipe groups.
                query = CRUD.Traverse(query, EdgeClassNames.BasedOnRecipe, true, true);
                query = CRUD.Select(query, @"@class = """ + VertexClassNames.Recipe + @"""", true);
                query = CRUD.TraverseE(query, new List<string> { EdgeClassNames.HasRecipe }, new List<string> { EdgeClassNames.HasRecipe }, false, true);

                //Final result is a list of edges and RecipeGroup & Recipe vertices. 
                List<ODocument> documents = Model.Owner.Database.Query(query);
                // A model with no unprocessed objects yields a single error, empty outputs and no
                // database changes.
                if (documents == null || documents.Count() ==0)
                {
                    errors.Add("ProcessedModel contains no unprocessed groups.");
                }
                else
                {
                    //Sort in recipegroups & recipes
                    Dictionary<string, RecipeGroup> groups = new Dictionary<string, RecipeGroup>();
                    // Groups and recipes are keyed by their RID text, so the in and out fields of
                    // the edge records can be matched against them as strings. Dictionary.Add
                    // throws if the same RID appears twice in the result.
                    Dictionary<string, Recipe> recipes = new Dictionary<string, Recipe>();
                    List<List<string>> edges = new List<List<string>>();
                    foreach (ODocument document in documents)
                    {
                        if (document.OClassName == VertexClassNames.RecipeGroup)
                        {
                            groups.Add(document.ORID.RID, new RecipeGroup(Model.Owner, document));
                        }
                        else if (document.OClassName == VertexClassNames.Recipe)
                        {
                            recipes.Add(document.ORID.RID, new Recipe(Model.Owner, document));
                        }
                        else
                        {
                            // Any record that is neither a group nor a recipe is treated as a
                            // HasRecipe edge. Its in side (the recipe) is stored at index 0 and
                            // its out side (the group) at index 1.
                            edges.Add(new List<string> { document[PropertyNames.In].ToString(), document[PropertyNames.Out].ToString() });
                        }
                    }

                    //Make processed groups, add processed recipes & link recipes to processed recipe
                    foreach (var group in groups)
                    {
                        // Each group is checked against every edge, so the cost grows with the
                        // number of groups times the number of edges.
                        ProcessedGroup processedGroup = new ProcessedGroup(Model, group.Value);
                        processedGroups.Add(processedGroup);
                        foreach (var edge in edges)
                        {
                            // An edge whose out side is this group links the recipe on its in side
                            // to this group. If that recipe is not in the recipes dictionary, the
                            // lookup throws KeyNotFoundException.
                            if (edge[1] == group.Key)
                                processedGroup.AddRecipe(recipes[edge[0]]);
                        }
                    }


                    //Release memory
                    documents = null;
                    recipes = null;
                    edges = null;

                    // Objects are added here before their recipe is calculated. An object whose
                    // recipe ends in the FormatException path is therefore still marked processed
                    // at the end.
                    List<ORID> calculatedObjects = new List<ORID>();
                    foreach (ProcessedGroup processedGroup in processedGroups)
                    {
                        foreach (Recipe recipe in processedGroup.ConnectedRecipes)
                        {
                            // A recipe linked to two groups gets a separate processed recipe in
                            // each group.
                            ProcessedRecipe processedRecipe = new ProcessedRecipe(processedGroup, recipe, "Calculation");
                            processedRecipes.Add(processedRecipe);

                            
                            //Sourcing the objects needs dynamo, not possible in cpp
                            //ODocuments: Processed false
                            query = "SELECT out FROM " + EdgeClassNames.BasedOnRecipe + " WHERE in = " + recipe.RID;
                            // The innermost query returns the objects based on this recipe, taken
                            // from the out side of the BasedOnRecipe edges. This step keeps the
                            // HasPObject edges from this model to those objects and expands them
                            // to the object vertices, so objects of other models are excluded. The
                            // next step keeps only unprocessed ones.
                            query = "SELECT EXPAND(in) FROM " + EdgeClassNames.HasPObject + " WHERE in IN (" + query + ") AND out = " + Model.RID;
                            query = "SELECT FROM (" + query + ") WHERE " + PropertyNames.Processed + "= false";
                            List<ODocument> pObjectDocuments = Model.Owner.Database.Query(query);
                            // A recipe with no unprocessed objects is reported, but its
                            // ingredients are still gathered and Calculate still runs for it.
                            if (pObjectDocuments == null || pObjectDocuments.Count == 0)
                            {
                                errors.Add(String.Format("No objects associated with recipe {0}", recipe.RID));
                            }
                            else
                            {
                                //Create ProcessedObjects & ProcessedParameters & link them
                                foreach (var objectDocument in pObjectDocuments)
                                {
                                    ProcessedObject processedObject = new ProcessedObject(Model, objectDocument);
                                    processedRecipe.AddObject(processedObject);
                                    calculatedObjects.Add(processedObject.ORID);
                                    // The traverse result also contains the object itself, so the
                                    // class filter is needed to keep only PParameter records. The
                                    // class check inside the loop repeats that filter.
                                    query = CRUD.Traverse(processedObject.ORID.RID, EdgeClassNames.HasPParam, true, false);
                                    query = "SELECT FROM (" + query + ") WHERE @class = \"" + VertexClassNames.PParameter + "\"";
                                    List<ODocument> pParamDocuments = Model.Owner.Database.Query(query);
                                    if (pParamDocuments == null || pParamDocuments.Count == 0)
                                    {
                                        errors.Add(String.Format("No parameters found on object {0}", processedObject.ORID.RID));
                                    }
                                    else
                                    {
                                        foreach (ODocument pParamDocument in pParamDocuments)
                                        {
                                            if(pParamDocument.OClassName == VertexClassNames.PParameter)
                                            {
                                                ProcessedParameter processedParameter = new ProcessedParameter(processedObject, pParamDocument);
                                                processedObject.AddParameter(processedParameter);
                                            }
                                        }
                                    }
                                }

                                
                            }
                            pObjectDocuments = null;
                            
                            
                            // Collects the ingredients reached from this recipe over Needs edges.
                            // Every processed recipe repeats these queries, even when the same
                            // recipe appears under several groups.
                            query = CRUD.SelectVerticesOnIn(EdgeClassNames.Needs, recipe.ORID);
                            List<ODocument> ingredientDocuments = Model.Owner.Database.Query(query);
                            if (ingredientDocuments == null || ingredientDocuments.Count == 0)
                            {
                                errors.Add(String.Format("No ingredients found on recipe {0}", recipe.ORID.RID));
                            }
                            else
                            {
                                foreach (ODocument ingredientDocument in ingredientDocuments)
                                {
                                    // Only the first calculation found for an ingredient is used;
                                    // any others are ignored.
                                    query = CRUD.SelectVerticesOnIn(EdgeClassNames.CalculatedBy, ingredientDocument.ORID);
                                    List<ODocument> _calcDocs = Model.Owner.Database.Query(query);
                                    if (_calcDocs == null || _calcDocs.Count == 0)
                                    {
                                        errors.Add(String.Format("No calculations found on ingredient {0}", ingredientDocument.ORID.RID));
                                    }
                                    else
                                    {
                                        //First create the ingredient
                                        var ingredient = new Ingredient(Model.Owner, ingredientDocument);
                                        processedRecipe.AddIngredient(ingredient);
                                        // The calculation is taken from the pool loaded for the
                                        // model, matched by ORID. If none matches, Find returns
                                        // null and null is passed to SetCalculation.
                                        var calcDoc = calculations.Find(n => n.ORID == _calcDocs[0].ORID);
                                        ingredient.SetCalculation(calcDoc);
                                    }
                                }
                            }
                            


                            // The returned list gathers the ingredients of every recipe calculated.
                            List<ProcessedIngredient> recipeIngredients;
                            try
                            {
                                // The ingredients are stored only after Calculate returns without
                                // error, so a failing recipe writes nothing.
                                recipeIngredients = processedRecipe.Calculate(processedGroup, processedRecipe);
                            }
                            catch (FormatException ex)
                            {
                                // A value that is missing or not a number is reported, and none of
                                // this recipe's ingredients is stored.
                                errors.Add(ex.Message);
                                continue;
                            }
                            processedIngredients.AddRange(recipeIngredients);
                            foreach (ProcessedIngredient _pi in recipeIngredients)
                            {
                                // Each processed ingredient is written to the database as it is
                                // stored. An exception here stops the whole pass, and no object is
                                // marked processed.
                                _pi.StoreInDb();
                            }
                            
                        }
                    }
                    // Once all of the model's recipes are done, the calculated objects are marked,
                    // so an object logged against two recipes is calculated for both.
                    foreach (ORID calculatedObject in calculatedObjects.Distinct())
                        Model.Owner.Database.Update(calculatedObject).Set(PropertyNames.Processed, true).Run();
                }
                
            }
            else
            {
                errors.Add("ProcessedModel is null.");
            }
            // The keys must stay identical to the names in the MultiReturn attribute, or Dynamo
            // cannot route the outputs.
            return new Dictionary<string, object>()
            {
                { "ProcessedGroups",    processedGroups },
                { "ProcessedRecipes",   processedRecipes },
                { "ProcessedIngredients",   processedIngredients },
                { "Errors",             errors }
            };
        }

        /// <summary>
        /// Writes one JSON object for the model, nesting groups, recipes and ingredients read
        /// through the HasPGroup, HasPRecipe and HasPIngredient edges. Only data already stored by
        /// PostProcess appears in it. File.CreateText creates or overwrites the file at ExportPath.
        /// A null Model throws NullReferenceException.
        /// </summary>
        public static void ExportToJSONFile(ProcessedModel Model, string ExportPath)
        {
          
            using (StreamWriter sw = File.CreateText(ExportPath))
            {
                


                // JSON is built by string concatenation, each text written as a JSON string, so
                // quotes inside names or descriptions are escaped; a missing text is written empty.
                // Only the file name of CadFile is used, not its folder.
                string Text(object Value) => JsonConvert.ToString(Value?.ToString() ?? "");
                // The GUID is written between quotes without escaping, because Guid.ToString only
                // produces hex digits and hyphens. For example, the output starts
                // {"File":"House.rvt", "FileGuid": "...".
                string data = "{\"File\":" + Text(Path.GetFileName(Model.CadFile)) + ", \"FileGuid\": \"" + Model.FileGuid.ToString() + "\"";
                data += ", \"ProcessedGroups\":[";

                // Selecting EXPAND(in) from the HasPGroup edges whose out side is the model
                // returns the processed group vertices themselves, not the edges.
                List<ODocument> processedGroups = Model.Owner.Database.Select(new string[] { "EXPAND(in)" }).From(EdgeClassNames.HasPGroup).Where("out").Equals(Model.ORID).ToList();
                foreach (ODocument processedGroup in processedGroups)
                {
                    data += "{\"Name\":" + Text(processedGroup[PropertyNames.Name]) + ", \"Description\": " + Text(processedGroup[PropertyNames.Desc]);
                    data += ", \"ProcessedRecipes\":[";

                    List<ODocument> processedRecipes = Model.Owner.Database.Select(new string[] { "EXPAND(in)" }).From(EdgeClassNames.HasPRecipe).Where("out").Equals(processedGroup.ORID).ToList();
                    foreach (ODocument processedRecipe in processedRecipes)
                    {
                        data += "{\"Name\":" + Text(processedRecipe[PropertyNames.Name]) + ", \"Description\": " + Text(processedRecipe[PropertyNames.Desc]);
                        data += ", \"RecipeCode\":" + Text(processedRecipe[PropertyNames.RecipeCode]) + ", \"ParamMatchingValue\": " + Text(processedRecipe[PropertyNames.RecipeMatchingValue]);
                        data += ", \"ProcessedIngredients\":[";

                        List<ODocument> processedIngredients = Model.Owner.Database.Select(new string[] { "EXPAND(in)" }).From(EdgeClassNames.HasPIngredient).Where("out").Equals(processedRecipe.ORID).ToList();
                        foreach (ODocument processedIngredient in processedIngredients)
                        {
                            data += "{\"Name\":" + Text(processedIngredient[PropertyNames.Name]) + ", \"Description\": " + Text(processedIngredient[PropertyNames.Desc]);
                            // A numeric Value is written as a JSON number, other text (e.g. "2 x 10")
                            // as a JSON string, and a null Value as null.
                            string value = (processedIngredient[PropertyNames.Value])?.ToString();
                            // double.TryParse uses the current culture, so the same stored text
                            // can parse differently on different machines. IsFinite keeps NaN and
                            // Infinity out, because JSON has no literal for them, so they are
                            // written as strings. For example, "12.5" becomes 12.5 and "2 x 10"
                            // becomes "2 x 10".
                            data += ", \"EstimateCode\":" + Text(processedIngredient[PropertyNames.EstimateCode]) + ", \"Value\":" + (double.TryParse(value, out double number) && double.IsFinite(number) ? JsonConvert.ToString(number) : JsonConvert.ToString(value));
                            data += ", \"Units\":" + Text(processedIngredient[PropertyNames.Units]) + "}";
                            // A comma follows every element except the one that Last() returns. An
                            // empty list produces an empty array [].
                            if (processedIngredients.Last() != processedIngredient)
                                data += ", ";
                        }

                        // Closes the ingredient array and the recipe object; the group-level and
                        // model-level closings below use the same pattern.
                        data += "]}";
                        if (processedRecipes.Last() != processedRecipe)
                            data += ", ";

                        //End ProcessedIngredients
                        //End ProcessedIngredient-Loop

                    }

                    //End ProcessedRecipe
                    data += "]}";

                    //End ProcessedRecipeLoop
                    //End ProcessedRecipeList

                    if (processedGroups.Last() != processedGroup)
                    {
                        data += ", ";
                    }



                }

                //End ProcessedGroup
                data += "]}";
                //End ProcessedGroupLoop
                //End ProcessedGroupList

                sw.Write(data);
            }

            return;
        }

        /// <summary>
        /// Builds a workbook with one worksheet per processed group of the model. A1 holds the
        /// group description, rows 2 and 3 are header rows, and each recipe gets a styled row
        /// followed by one row per ingredient, framed with a thick border. The file is saved into
        /// the ExportPath folder, named after the CAD file.
        /// </summary>
        public static void ExportToExcel(ProcessedModel Model, string ExportPath)
        {
            using (var package = new ExcelPackage())
            {
                // The named styles must exist before any range sets StyleName to them.
                ExcelNamedStyleXml namedStyle = package.Workbook.Styles.CreateNamedStyle("Headers");
                namedStyle.Style.Font.Color.SetColor(Color.White);
                namedStyle.Style.Fill.PatternType = ExcelFillStyle.Solid;
                namedStyle.Style.Fill.BackgroundColor.SetColor(Color.Black);

                //Recipe Style
                namedStyle = package.Workbook.Styles.CreateNamedStyle("Recipes");
                namedStyle.Style.Font.Color.SetColor(Color.Black);
                namedStyle.Style.Fill.PatternType = ExcelFillStyle.Solid;
                namedStyle.Style.Fill.BackgroundColor.SetColor(Color.FromArgb(217, 225, 242));

                int worksheetCount = 0;
                List<ODocument> processedGroups = Model.Owner.Database.Select(new string[] { "EXPAND(in)" }).From(EdgeClassNames.HasPGroup).Where("out").Equals(Model.ORID).ToList();
                foreach (ODocument processedGroup in processedGroups)
                {
                    ExcelWorksheet worksheet;
                    // The package starts with no worksheets and worksheetCount grows by one with
                    // each sheet added, so this check always adds a new sheet.
                    if (worksheetCount == package.Workbook.Worksheets.Count)
                        worksheet = package.Workbook.Worksheets.Add((processedGroup[PropertyNames.Name]).ToString());
                    else
                        worksheet = package.Workbook.Worksheets[worksheetCount];
                    worksheetCount++;

                    worksheet.Name = (processedGroup[PropertyNames.Name]).ToString();

                    worksheet.Cells[1, 1].Value = processedGroup[PropertyNames.Desc];

                    // EPPlus rows and columns start at 1. Row 1 holds the description, rows 2 and
                    // 3 the headers, and data starts at row 4.
                    int rowOffset = 2;
                    int rowHeader = rowOffset;

                    worksheet.Cells[rowHeader, 1].Value = "R";
                    worksheet.Cells[rowHeader, 2].Value = "H";
                    worksheet.Cells[rowHeader, 3].Value = "C1";
                    worksheet.Cells[rowHeader, 4].Value = "N1";
                    worksheet.Cells[rowHeader, 6].Value = "N2";
                    worksheet.Cells[rowHeader, 7].Value = "T";
                    worksheet.Cells[rowHeader, 8].Value = "C";
                    worksheet.Cells[rowHeader, 9].Value = "U";
                    worksheet.Cells[rowHeader, 10].Value = "Q1";

                    worksheet.Cells[rowHeader, 11].Value = "N3";
                    worksheet.Cells[rowHeader, 12].Value = "O";
                    
                    worksheet.Cells[rowHeader, 13].Value = "E1";
                    worksheet.Cells[rowHeader, 14].Value = "E2";

                    rowHeader++;
                    worksheet.Cells[rowHeader, 1].Value = "Volgnummer";
                    worksheet.Cells[rowHeader, 2].Value = "Niveau";
                    worksheet.Cells[rowHeader, 5].Value = "Logical Code";
                    worksheet.Cells[rowHeader, 6].Value = "Codenummer";
                    worksheet.Cells[rowHeader, 7].Value = "Omschrijving der werken ";
                    worksheet.Cells[rowHeader, 8].Value = "VH";
                    worksheet.Cells[rowHeader, 9].Value = "Eenheid";
                    worksheet.Cells[rowHeader, 10].Value = "Hoeveelheid";

                    worksheet.Cells[rowHeader, 11].Value = "volgens";
                    worksheet.Cells[rowHeader, 12].Value = "opmerking";

                    worksheet.Cells[rowHeader, 13].Value = "SB";
                    worksheet.Cells[rowHeader, 14].Value = "BIM";

                    //Write the rule the calculation is based upon
                    //"algemene regel"

                    worksheet.Cells[rowHeader, 15].Value = "Extra opmeting";
                    worksheet.Cells[rowHeader, 16].Value = "Berekening";

                    int headerEndColumn = 16;
                    // Styles both header rows across columns 1 to 16, which gives a black block
                    // from A2 to P3.
                    worksheet.Cells[rowOffset, 1, rowHeader, headerEndColumn].StyleName = "Headers";

                    //The data
                    rowHeader++;
                    int recipeRowStart = rowHeader;
                    List<ODocument> processedRecipes = Model.Owner.Database.Select(new string[] { "EXPAND(in)" }).From(EdgeClassNames.HasPRecipe).Where("out").Equals(processedGroup.ORID).ToList();
                    foreach (ODocument processedRecipe in processedRecipes)
                    {
                        recipeRowStart = rowHeader;
                        worksheet.Cells[rowHeader, 2].Value = "1";
                        // The recipe's matching value, code and description must be present;
                        // ToString on a missing value throws. Remark is optional and checked with
                        // ContainsKey.
                        worksheet.Cells[rowHeader, 5].Value = processedRecipe[PropertyNames.RecipeMatchingValue].ToString();
                        worksheet.Cells[rowHeader, 6].Value = processedRecipe[PropertyNames.RecipeCode].ToString();
                        worksheet.Cells[rowHeader, 7].Value = processedRecipe[PropertyNames.Desc].ToString();
                        if (processedRecipe.ContainsKey(PropertyNames.Remark))
                        {
                            worksheet.Cells[rowHeader, 11].Value = processedRecipe[PropertyNames.Remark].ToString();
                        }


                        // Only the recipe row gets the Recipes style; ingredient rows keep the
                        // default style.
                        worksheet.Cells[rowHeader, 1, rowHeader, headerEndColumn].StyleName = "Recipes";
                        rowHeader++;
                        List<ODocument> processedIngredients = Model.Owner.Database.Select(new string[] { "EXPAND(in)" }).From(EdgeClassNames.HasPIngredient).Where("out").Equals(processedRecipe.ORID).ToList();
                        foreach (ODocument processedIngredient in processedIngredients)
                        {
                            worksheet.Cells[rowHeader, 3].Value = "+";
                            // Ingredient values are written as text from ToString, so Excel
                            // receives strings, not numbers.
                            worksheet.Cells[rowHeader, 6].Value = processedIngredient[PropertyNames.EstimateCode].ToString();
                            worksheet.Cells[rowHeader, 7].Value = processedIngredient[PropertyNames.Desc].ToString();
                            worksheet.Cells[rowHeader, 8].Value = "VH";
                            worksheet.Cells[rowHeader, 9].Value = processedIngredient[PropertyNames.Units].ToString();
                            worksheet.Cells[rowHeader, 10].Value = processedIngredient[PropertyNames.Value].ToString();
                            if (processedIngredient.ContainsKey(PropertyNames.Remark))
                            {
                                worksheet.Cells[rowHeader, 12].Value = processedIngredient[PropertyNames.Remark].ToString();
                            }
                            if (processedIngredient.ContainsKey(PropertyNames.CalcDef))
                            {
                                worksheet.Cells[rowHeader, 16].Value = processedIngredient[PropertyNames.CalcDef].ToString();
                            }

                            rowHeader++;

                        }

                        //Border it
                        worksheet.Cells[recipeRowStart, 1, rowHeader-1, headerEndColumn].Style.Border.BorderAround(ExcelBorderStyle.Thick);
                    }

                    // The header rows are always filled, so Dimension (the used range) is never
                    // null here.
                    worksheet.Cells[worksheet.Dimension.Address].AutoFitColumns();

                }

                // The file is named ExportPath + separator + CAD file base name + .xlsx. For
                // example, CadFile C:\m\House.rvt with ExportPath D:\out gives D:\out\House.xlsx.
                // File.Create overwrites an existing file.
                Stream stream = File.Create(ExportPath + Path.DirectorySeparatorChar.ToString() + Path.GetFileNameWithoutExtension(Model.CadFile) + ".xlsx");
                package.SaveAs(stream);
                stream.Close();
            }
        }

        /// <summary>
        /// Builds a single sheet from the template's header tree. Every processed ingredient stored
        /// in the database is hung under a header by its estimate code, and ingredients grouped
        /// under one key are aggregated by the formula of their group calculation. When the
        /// template has no linked header groups, nothing is written and no file is created.
        /// </summary>
        public static void ExportMeetstaat(Book Book, Template Template, string ExportPath)
        {
            using (var package = new ExcelPackage())
            {
                ExcelNamedStyleXml namedStyle = package.Workbook.Styles.CreateNamedStyle("Headers");
                namedStyle.Style.Font.Color.SetColor(Color.White);
                namedStyle.Style.Fill.PatternType = ExcelFillStyle.Solid;
                namedStyle.Style.Fill.BackgroundColor.SetColor(Color.Black);

                //Group Style
                namedStyle = package.Workbook.Styles.CreateNamedStyle("uvxyz");
                namedStyle.Style.Font.Color.SetColor(Color.White);
                namedStyle.Style.Fill.PatternType = ExcelFillStyle.Solid;
                namedStyle.Style.Fill.BackgroundColor.SetColor(Color.FromArgb(68, 114, 196));

                namedStyle = package.Workbook.Styles.CreateNamedStyle("xyz");
                namedStyle.Style.Font.Color.SetColor(Color.Black);
                namedStyle.Style.Fill.PatternType = ExcelFillStyle.Solid;
                namedStyle.Style.Fill.BackgroundColor.SetColor(Color.FromArgb(169, 208, 142));

                // The root headers are the records linked from the template over TemplateLink,
                // ordered by their Wildcard field. That order becomes the order of the sheet.
                List<ODocument> groups = Book.Database.Select(new string[] { "EXPAND(in)" }).From(EdgeClassNames.TemplateLink).Where("out").Equals(Template.ORID).OrderBy(PropertyNames.Wildcard).ToList();
                List<Header> headers = new List<Header>();

                //Construct header tree
                if (groups.Count > 0)
                {
                    foreach (ODocument group in groups)
                    {
                        Header header = new Header(Book, Template, group, true);
                        headers.Add(header);
                    }

                    //Get all processed ingredients &  distribute them over the codes & add them

                    List<ODocument> processedIngredients = Book.Database.Select().From(VertexClassNames.PIngredient).OrderBy(PropertyNames.EstimateCode).ToList();
                    foreach (ODocument processedIngredient in processedIngredients)
                    {
                        //find the corresponding group
                        //Give group the ingredient
                        string ec = (string)processedIngredient[PropertyNames.EstimateCode];
                        // The cast requires InternalCode to be stored as a string; any other type
                        // throws InvalidCastException.
                        string ic = (string)processedIngredient["InternalCode"];
                        string[] parts = ic.Split('.');
                        // Keeps the second to fourth dot-separated parts: A.B.C.D becomes B.C.D.
                        // Fewer than four parts throws IndexOutOfRangeException.
                        ic = parts[1] + "." + parts[2] + "." + parts[3];
                        bool found = false;
                        int i = 0;

                        // Each root header is tried in turn. An ingredient that matches no node is
                        // not placed and does not appear in the sheet.
                        while (!found && i < headers.Count)
                        {
                            string wildcard = headers[i].Wildcard;
                            // The last character of the wildcard is dropped, and the rest is used
                            // as a prefix. For example, ab* becomes ab, which matches estimate
                            // codes starting with ab. An empty wildcard, or an estimate code
                            // shorter than the prefix, makes Substring throw
                            // ArgumentOutOfRangeException.
                            wildcard = wildcard.Substring(0, wildcard.Length - 1);
                            if (ec.Substring(0, wildcard.Length).Equals(wildcard))
                            {
                                Header h = headers[i].FindChild(ec);
                                if (h != null)
                                {
                                    h.AddIngredient(processedIngredient, ic);
                                }
                            }

                            i++;
                        }
                    }
                    //Write it to excel

                    //Get or create the worksheet
                    ExcelWorksheet worksheet;
                    // The package is new, so the Add branch always runs.
                    if (package.Workbook.Worksheets.Count == 0)
                        worksheet = package.Workbook.Worksheets.Add("Meetstaat");
                    else
                        worksheet = package.Workbook.Worksheets[1];


                    worksheet.Name = "Meetstaat";

                    // Rows 1 and 2 are headers; the tree starts at row 4 because rowHeader is
                    // advanced by 2, which leaves row 3 empty.
                    int rowOffset = 1;
                    int rowHeader = rowOffset;

                    worksheet.Cells[rowHeader, 1].Value = "R";
                    worksheet.Cells[rowHeader, 2].Value = "H";
                    worksheet.Cells[rowHeader, 3].Value = "C1";
                    worksheet.Cells[rowHeader, 4].Value = "N1";
                    worksheet.Cells[rowHeader, 6].Value = "N2";
                    worksheet.Cells[rowHeader, 7].Value = "T";
                    worksheet.Cells[rowHeader, 8].Value = "C";
                    worksheet.Cells[rowHeader, 9].Value = "U";
                    worksheet.Cells[rowHeader, 10].Value = "Q1";

                    worksheet.Cells[rowHeader, 11].Value = "N3";
                    worksheet.Cells[rowHeader, 12].Value = "O";

                    worksheet.Cells[rowHeader, 13].Value = "E1";
                    worksheet.Cells[rowHeader, 14].Value = "E2";

                    rowHeader++;
                    worksheet.Cells[rowHeader, 1].Value = "Volgnummer";
                    worksheet.Cells[rowHeader, 2].Value = "Niveau";
                    worksheet.Cells[rowHeader, 5].Value = "Logical Code";
                    worksheet.Cells[rowHeader, 6].Value = "Codenummer";
                    worksheet.Cells[rowHeader, 7].Value = "Omschrijving der werken ";
                    worksheet.Cells[rowHeader, 8].Value = "VH";
                    worksheet.Cells[rowHeader, 9].Value = "Eenheid";
                    worksheet.Cells[rowHeader, 10].Value = "Hoeveelheid";

                    worksheet.Cells[rowHeader, 11].Value = "volgens";
                    worksheet.Cells[rowHeader, 12].Value = "opmerking";

                    worksheet.Cells[rowHeader, 13].Value = "SB";
                    worksheet.Cells[rowHeader, 14].Value = "BIM";

                    //Write the rule the calculation is based upon
                    //"algemene regel"

                    worksheet.Cells[rowHeader, 15].Value = "Extra opmeting";
                    worksheet.Cells[rowHeader, 16].Value = "Berekening";

                    int headerEndColumn = 16;
                    worksheet.Cells[rowOffset, 1, rowHeader, headerEndColumn].StyleName = "Headers";

                    //Write the tree to excel
                    rowHeader += 2;


                    // Walks each root's subtree depth first without recursion. A node moves to its
                    // first child if it has one, otherwise to its next sibling, otherwise up
                    // through its parents until one has a next sibling. Each visited node gets one
                    // row, followed by its ingredient rows.
                    foreach (Header header in headers)
                    {
                        Header currentNode = header;
                        bool calculateIndent = true;

                        while (calculateIndent)
                        {
                            worksheet.Cells[rowHeader, 2].Value = "1";
                            worksheet.Cells[rowHeader, 6].Value = currentNode.Code;
                            worksheet.Cells[rowHeader, 7].Value = currentNode.Description;

                            // The root row first gets the black header style. A code containing
                            // uvxyz or xyz then overrides it, and uvxyz is tested first because
                            // every code containing it also contains xyz.
                            if (currentNode == header)
                            {
                                worksheet.Cells[rowHeader, 1, rowHeader, headerEndColumn].StyleName = "Headers";
                            }
                            if (currentNode.Code.Contains("uvxyz"))
                            {
                                worksheet.Cells[rowHeader, 1, rowHeader, headerEndColumn].StyleName = "uvxyz";
                            }
                            else if (currentNode.Code.Contains("xyz"))
                            {
                                worksheet.Cells[rowHeader, 1, rowHeader, headerEndColumn].StyleName = "xyz";
                            }

                            rowHeader++;

                            if (currentNode.HasIngredients)
                            {

                                // Leaves an empty row between the node row and its ingredient
                                // rows.
                                rowHeader++;

                                //foreach ingredient in node
                                foreach (KeyValuePair<string, List<ODocument>> ingredient in currentNode.Ingredients)
                                {
                                    //get the logiccode from the recipe
                                    //Similar ingredients...
                                    string[] _ic = ingredient.Value[0]["InternalCode"].ToString().Split('.');

                                    // Finds the ingredient definitions whose RecipeCode equals the
                                    // estimate code, with CalculationOption equal to part 0 and
                                    // RecipeCodeIndex equal to part 3.
                                    List<ODocument> _ings = Book.Database.Select().From(VertexClassNames.Ingredient).Where(PropertyNames.RecipeCode).Equals(ingredient.Value[0][PropertyNames.EstimateCode]).And(PropertyNames.CalculationOption).Equals(_ic[0]).And(PropertyNames.RecipeCodeIndex).Equals(_ic[3]).ToList();
                                    bool aggregateMethodNull = false;
                                    ODocument _ingCalcDef = null;
                                    if (_ings.Count == 0)
                                        aggregateMethodNull = true;
                                    else
                                    {
                                        // The traverse result starts with the ingredient itself,
                                        // so index 1 is the first vertex reached over
                                        // GroupCalculatedBy. An aggregate formula is used only
                                        // when that vertex is a GroupFormulas record.
                                        List<ODocument> calcDocs = Book.Database.Query(@"TRAVERSE out(""GroupCalculatedBy"") FROM " + _ings[0].ORID.ToString());
                                        if (calcDocs.Count <= 1)
                                            aggregateMethodNull = true;
                                        else if (calcDocs[1].OClassName == VertexClassNames.GroupFormulas)
                                            _ingCalcDef = calcDocs[1];
                                        else
                                            aggregateMethodNull = true;

                                    }

                                    // Without an aggregate formula, only the first document's
                                    // fields and its Value text are written; the other documents
                                    // in the group do not appear.
                                    if (aggregateMethodNull)
                                    {
                                        worksheet.Cells[rowHeader, 3].Value = "+";

                                        worksheet.Cells[rowHeader, 6].Value = ingredient.Value[0][PropertyNames.EstimateCode].ToString();
                                        worksheet.Cells[rowHeader, 7].Value = ingredient.Value[0][PropertyNames.Desc].ToString();
                                        worksheet.Cells[rowHeader, 8].Value = "VH";
                                        worksheet.Cells[rowHeader, 9].Value = ingredient.Value[0][PropertyNames.Units].ToString();
                                        if (ingredient.Value[0].ContainsKey(PropertyNames.Remark))
                                        {
                                            worksheet.Cells[rowHeader, 12].Value = ingredient.Value[0][PropertyNames.Remark].ToString();
                                        }
                                        if (ingredient.Value[0].ContainsKey(PropertyNames.CalcDef))
                                        {
                                            worksheet.Cells[rowHeader, 16].Value = ingredient.Value[0][PropertyNames.CalcDef].ToString();
                                        }

                                        worksheet.Cells[rowHeader, 10].Value = ingredient.Value[0][PropertyNames.Value].ToString();

                                        rowHeader++;
                                    }
                                    else
                                    {
                                        worksheet.Cells[rowHeader, 3].Value = "+";

                                        worksheet.Cells[rowHeader, 6].Value = ingredient.Value[0][PropertyNames.EstimateCode].ToString();
                                        worksheet.Cells[rowHeader, 7].Value = ingredient.Value[0][PropertyNames.Desc].ToString();
                                        worksheet.Cells[rowHeader, 8].Value = "VH";
                                        worksheet.Cells[rowHeader, 9].Value = ingredient.Value[0][PropertyNames.Units].ToString();

                                        if (ingredient.Value[0].ContainsKey(PropertyNames.Remark))
                                        {
                                            worksheet.Cells[rowHeader, 12].Value = ingredient.Value[0][PropertyNames.Remark].ToString();
                                        }
                                        if (ingredient.Value[0].ContainsKey(PropertyNames.CalcDef))
                                        {
                                            worksheet.Cells[rowHeader, 16].Value = ingredient.Value[0][PropertyNames.CalcDef].ToString();
                                        }



                                        // Values that fail to parse are skipped and do not count
                                        // toward the average. For avg(), the running mean over 2,
                                        // 4 and 9 goes 2, then 2 + (4 - 2) / 2 = 3, then 3 + (9 -
                                        // 3) / 3 = 5, which equals their mean.
                                        double totalValue = 0.0;
                                        double value;
                                        bool first = true;
                                        int averaged = 0;
                                        foreach (ODocument doc in ingredient.Value)
                                        {
                                            value = 0.0;
                                            if (Double.TryParse(doc[PropertyNames.Value].ToString(), out value))
                                            {
                                                // The formula text must match a case exactly,
                                                // including letter case and the parentheses.
                                                string aggregateMethod = _ingCalcDef[PropertyNames.Form].ToString();
                                                // sum(), count() and countunityvalue() add the
                                                // value (a stored count adds to the total count),
                                                // avg() averages the values. firstOf() keeps only
                                                // the first value that parsed. Any other formula
                                                // text leaves the total at 0.
                                                switch (aggregateMethod)
                                                {
                                                    case "sum()":
                                                        totalValue += value;
                                                        break;
                                                    case "count()":
                                                        totalValue += value;
                                                        break;
                                                    case "avg()":
                                                        averaged++;
                                                        totalValue += (value - totalValue) / averaged;
                                                        break;
                                                    case "countunityvalue()":
                                                        totalValue += value;
                                                        break;
                                                    case "firstOf()":
                                                        if (first)
                                                            totalValue = value;
                                                        first = false;
                                                        break;
                                                }
                                            }


                                        }





                                        // The total is written as a number, while the branch
                                        // without a formula writes the stored text.
                                        worksheet.Cells[rowHeader, 10].Value = totalValue;  //AANTAL

                                        rowHeader++;
                                    }
                                }
                            }

                            // Leaves an empty row after each node's block.
                            rowHeader++;

                            if (currentNode.HasChildren)
                            {
                                currentNode = currentNode.FirstChild;
                            }
                            else if (currentNode.HasSiblings)
                            {
                                currentNode = currentNode.NextSibling;
                            }
                            else
                            {
                                Header parent = null;
                                // Climbs until a parent with a next sibling is found or a root is
                                // reached; a root is a node whose parent is the Template.
                                while (currentNode.Parent.GetType() != typeof(Template) && parent == null)
                                {
                                    currentNode = (Header)currentNode.Parent;
                                    if (currentNode.HasSiblings)
                                    {
                                        currentNode = currentNode.NextSibling;
                                        parent = currentNode;
                                    }
                                }
                                // Reaching a node whose parent is the Template ends this root's
                                // walk, even if a sibling was just found at that level. The outer
                                // loop visits each root on its own.
                                if (currentNode.Parent.GetType() == typeof(Template))
                                    currentNode = null;
                            }

                            if (currentNode == null)
                                calculateIndent = false;
                        }

                    }
                    // The header rows are always filled, so Dimension is never null here.
                    worksheet.Cells[worksheet.Dimension.Address].AutoFitColumns();

                    // GetFileNameWithoutExtension leaves Meetstaat unchanged, so the file is
                    // always ExportPath\Meetstaat.xlsx, overwritten on each export.
                    Stream stream = File.Create(ExportPath + Path.DirectorySeparatorChar.ToString() + Path.GetFileNameWithoutExtension("Meetstaat") + ".xlsx");
                    package.SaveAs(stream);
                    stream.Close();


                }
            }
        }

        /// <summary>
        /// Writes the book's definitions into five sheets: Parameters, Calculations, Ingredients,
        /// Recipes and Headers, in that order. Each sheet has a styled header row, one data row per
        /// record and fitted columns. The file is saved as ExportPath + separator + Book.Name
        /// without extension + .xlsx.
        /// </summary>
        public static void ExportTemplateToExcel(Book Book, string ExportPath)
        {
            using (var package = new ExcelPackage())
            {
                //Header Styles
                ExcelNamedStyleXml namedStyle = package.Workbook.Styles.CreateNamedStyle("Headers");
                namedStyle.Style.Font.Color.SetColor(Color.White);
                namedStyle.Style.Fill.PatternType = ExcelFillStyle.Solid;
                namedStyle.Style.Fill.BackgroundColor.SetColor(Color.Black);

                //Recipe Style
                namedStyle = package.Workbook.Styles.CreateNamedStyle("Recipes");
                namedStyle.Style.Font.Color.SetColor(Color.Black);
                namedStyle.Style.Fill.PatternType = ExcelFillStyle.Solid;
                namedStyle.Style.Fill.BackgroundColor.SetColor(Color.FromArgb(217, 225, 242));


                int worksheetCount = 0;

                ExcelWorksheet worksheet;
                // The package is new and worksheetCount grows together with the sheet count, so
                // each of these checks adds a sheet.
                if (worksheetCount == package.Workbook.Worksheets.Count)
                    worksheet = package.Workbook.Worksheets.Add("Parameters");
                else
                    worksheet = package.Workbook.Worksheets[worksheetCount];
                worksheetCount++;

                worksheet.Name = "Parameters";

                // The traverse starts from every Parameters vertex and reaches the RevitParams
                // vertices linked over UsesCADParameter. The loop relies on each RevitParams
                // record coming after its Parameters record in the result.
                List<ODocument> params_ = Book.Database.Query(@"TRAVERSE out(""" + EdgeClassNames.UsesCADParameter + @""") FROM " + VertexClassNames.Parameters).ToList();

                int rowIndex = 1;
                worksheet.Cells[rowIndex, 1].Value = "Param ORID";
                worksheet.Cells[rowIndex, 2].Value = "Param Name dB";
                worksheet.Cells[rowIndex, 3].Value = "Param Description";
                worksheet.Cells[rowIndex, 4].Value = "Param Units";

                worksheet.Cells[rowIndex, 5].Value = "ORID";
                worksheet.Cells[rowIndex, 6].Value = "Param Name in Revit";
                worksheet.Cells[rowIndex, 7].Value = "Param Shared Guid";

                int headerEndColumn = 7;
                worksheet.Cells[rowIndex, 1, rowIndex, headerEndColumn].StyleName = "Headers";

                foreach (var param in params_)
                {
                    // A Parameters record opens a new row in columns 1 to 4. A RevitParams record
                    // fills columns 5 to 7 of the latest row, so a second linked one overwrites
                    // the first.
                    if (param.OClassName == VertexClassNames.Parameters)
                    {
                        rowIndex++;
                        worksheet.Cells[rowIndex, 1].Value = param.ORID;
                        worksheet.Cells[rowIndex, 2].Value = (param[PropertyNames.Name]).ToString();
                        worksheet.Cells[rowIndex, 3].Value = (param[PropertyNames.Desc]).ToString();
                        worksheet.Cells[rowIndex, 4].Value = (param[PropertyNames.Units]).ToString();
                    }
                    else if (param.OClassName == VertexClassNames.RevitParams)
                    {
                        worksheet.Cells[rowIndex, 5].Value = param.ORID;
                        worksheet.Cells[rowIndex, 6].Value = (param[PropertyNames.Name]).ToString();
                        worksheet.Cells[rowIndex, 7].Value = (param[PropertyNames.SharedGuid]).ToString();
                    }
                }

                worksheet.Cells[worksheet.Dimension.Address].AutoFitColumns();


                //Calculations, ingredients & recipes








                if (worksheetCount == package.Workbook.Worksheets.Count)
                    worksheet = package.Workbook.Worksheets.Add("Calculations");
                else
                    worksheet = package.Workbook.Worksheets[worksheetCount];
                worksheetCount++;

                worksheet.Name = "Calculations";

                params_ = null;

                List<ODocument> calcs = Book.Database.Select().From(VertexClassNames.Calc).ToList();

                rowIndex = 1;
                worksheet.Cells[rowIndex, 1].Value = "ORID";
                worksheet.Cells[rowIndex, 2].Value = "Name";
                worksheet.Cells[rowIndex, 3].Value = "Description";
                worksheet.Cells[rowIndex, 4].Value = "Formula";
                worksheet.Cells[rowIndex, 5].Value = "Parameters";
                worksheet.Cells[rowIndex, 6].Value = "Constants";
                worksheet.Cells[rowIndex, 7].Value = "Units";
                worksheet.Cells[rowIndex, 8].Value = "CalculationParameters";

                headerEndColumn = 8;
                worksheet.Cells[rowIndex, 1, rowIndex, headerEndColumn].StyleName = "Headers";


                foreach (ODocument calc in calcs)
                {

                    rowIndex++;
                    CalculationParameterList calculationParameters = new CalculationParameterList();

                    // The traverse result starts with the calculation itself, followed by its
                    // outgoing HasParam edges, which is why the loop below starts at index 1.
                    params_ = Book.Database.Query(@"TRAVERSE outE(""" + EdgeClassNames.HasParam + @""") FROM " + calc.ORID.ToString()).ToList();

                    worksheet.Cells[rowIndex, 1].Value = calc.ORID;
                    worksheet.Cells[rowIndex, 2].Value = (calc[PropertyNames.Name]).ToString();
                    worksheet.Cells[rowIndex, 3].Value = (calc[PropertyNames.Desc]).ToString();
                    worksheet.Cells[rowIndex, 4].Value = (calc[PropertyNames.Form]).ToString();
                    worksheet.Cells[rowIndex, 5].Value = (calc[PropertyNames.Parameters]).ToString();
                    worksheet.Cells[rowIndex, 6].Value = (calc[PropertyNames.Const]).ToString();
                    worksheet.Cells[rowIndex, 7].Value = (calc[PropertyNames.Units]).ToString();

                    //Because of the stupid exceptions on the enum types in the parameters class
                    int iterator = 1;
                    ODocument param = null;
                    List<ODocument> vertices = null;
                    while (iterator < params_.Count)
                    {
                        param = params_[iterator];
                        // Looks up the Parameters vertex on the edge's in side. An edge that
                        // points at no Parameters vertex is skipped.
                        vertices = Book.Database.Select().From(VertexClassNames.Parameters).Where("@rid").Equals(param["in"]).ToList();
                        if (vertices.Count > 0)
                        {
                            calculationParameters.CalculationParameters.Add(new CalculationParameter(vertices[0], param));
                        }
                        iterator++;
                    }

                    string calculationParametersString = JsonConvert.SerializeObject(calculationParameters);
                    string startString = "{\"CalculationParameter\":";
                    if (calculationParametersString.Contains(startString))
                    {
                        // Strips the wrapper object so only the inner value is kept. For example,
                        // {"CalculationParameter":[...]} becomes [...], with the prefix removed
                        // from the front and one closing brace from the end.
                        calculationParametersString = calculationParametersString.Substring(startString.Length, calculationParametersString.Length - startString.Length - 1);
                    }

                    // headerEndColumn is 8 here, so the JSON goes into the CalculationParameters
                    // column.
                    worksheet.Cells[rowIndex, headerEndColumn].Value = calculationParametersString;
                }

                worksheet.Cells[worksheet.Dimension.Address].AutoFitColumns();



                if (worksheetCount == package.Workbook.Worksheets.Count)
                    worksheet = package.Workbook.Worksheets.Add("Ingredients");
                else
                    worksheet = package.Workbook.Worksheets[worksheetCount];
                worksheetCount++;

                worksheet.Name = "Ingredients";

                List<ODocument> ingredients = Book.Database.Select().From(VertexClassNames.Ingredient).OrderBy(PropertyNames.RecipeCode).ToList();

                rowIndex = 1;
                worksheet.Cells[rowIndex, 1].Value = "ORID";
                worksheet.Cells[rowIndex, 2].Value = "CO";
                worksheet.Cells[rowIndex, 3].Value = "Estimate Code";
                worksheet.Cells[rowIndex, 4].Value = "RI";
                worksheet.Cells[rowIndex, 5].Value = "Name";
                worksheet.Cells[rowIndex, 6].Value = "Description";
                worksheet.Cells[rowIndex, 7].Value = "Remarks";
                worksheet.Cells[rowIndex, 8].Value = "Calculation";

                headerEndColumn = 8;
                worksheet.Cells[rowIndex, 1, rowIndex, headerEndColumn].StyleName = "Headers";


                foreach (ODocument ingredient in ingredients)
                {




                    rowIndex++;
                    // Finds the calculation linked over CalculatedBy; only the first one found is
                    // written, in column 8.
                    List<ODocument> _calcDocs = Book.Database.Query(@"SELECT FROM (TRAVERSE out(""" + EdgeClassNames.CalculatedBy + @""") FROM " + ingredient.ORID.ToString() + @") WHERE @class = """ + VertexClassNames.Calc + @"""");

                    worksheet.Cells[rowIndex, 1].Value = ingredient.ORID;
                    worksheet.Cells[rowIndex, 2].Value = (ingredient[PropertyNames.CalculationOption]).ToString();
                    worksheet.Cells[rowIndex, 3].Value = (ingredient[PropertyNames.RecipeCode]).ToString();
                    worksheet.Cells[rowIndex, 4].Value = (ingredient[PropertyNames.RecipeCodeIndex]).ToString();
                    worksheet.Cells[rowIndex, 5].Value = (ingredient[PropertyNames.Name]).ToString();
                    worksheet.Cells[rowIndex, 6].Value = (ingredient[PropertyNames.Desc]).ToString();
                    // The remark is written only when the field exists and is not null; the other
                    // fields must be present, or ToString throws.
                    if (ingredient.HasField(PropertyNames.Remark) && ingredient[PropertyNames.Remark] != null) worksheet.Cells[rowIndex, 7].Value = (ingredient[PropertyNames.Remark]).ToString();
                    if (_calcDocs.Count > 0)
                    {
                        worksheet.Cells[rowIndex, 8].Value = (_calcDocs[0][PropertyNames.Name]).ToString();
                    }
                }

                worksheet.Cells[worksheet.Dimension.Address].AutoFitColumns();





                if (worksheetCount == package.Workbook.Worksheets.Count)
                    worksheet = package.Workbook.Worksheets.Add("Recipes");
                else
                    worksheet = package.Workbook.Worksheets[worksheetCount];
                worksheetCount++;

                worksheet.Name = "Recipes";

                List<ODocument> recipes = Book.Database.Select().From(VertexClassNames.Recipe).OrderBy(PropertyNames.RecipeCode).ToList();

                rowIndex = 1;
                worksheet.Cells[rowIndex, 1].Value = "ORID";
                worksheet.Cells[rowIndex, 2].Value = "Estimate Code";
                worksheet.Cells[rowIndex, 3].Value = "Object Matching Value";
                worksheet.Cells[rowIndex, 4].Value = "Name";
                worksheet.Cells[rowIndex, 5].Value = "Description";
                worksheet.Cells[rowIndex, 6].Value = "Remarks";

                worksheet.Cells[rowIndex, 7].Value = "Ingredients";
                

                headerEndColumn = 7;
                worksheet.Cells[rowIndex, 1, rowIndex, headerEndColumn].StyleName = "Headers";


                foreach (ODocument recipe in recipes)
                {
                    rowIndex++;
                    worksheet.Cells[rowIndex, 1].Value = recipe.ORID;
                    // The null-conditional ToString writes an empty cell for a missing field
                    // instead of throwing.
                    worksheet.Cells[rowIndex, 2].Value = recipe[PropertyNames.RecipeCode]?.ToString();
                    worksheet.Cells[rowIndex, 3].Value = recipe[PropertyNames.RecipeMatchingValue]?.ToString();
                    worksheet.Cells[rowIndex, 4].Value = recipe[PropertyNames.Name]?.ToString();
                    worksheet.Cells[rowIndex, 5].Value = recipe[PropertyNames.Desc]?.ToString();
                    if (recipe.HasField(PropertyNames.Remark)) worksheet.Cells[rowIndex, 6].Value = recipe[PropertyNames.Remark]?.ToString();

                    // Reads both the Needs ingredient vertices and the Needs edges, so each
                    // ingredient can be paired with its own edge's data.
                    ingredients = Book.Database.Query(@"SELECT FROM (TRAVERSE out(""" + EdgeClassNames.Needs + @""") FROM " + recipe.ORID.ToString() + @") WHERE @class = """ + VertexClassNames.Ingredient + @"""").ToList();
                    List<ODocument> edges = Book.Database.Query(@"SELECT FROM (TRAVERSE outE(""" + EdgeClassNames.Needs + @""") FROM " + recipe.ORID.ToString() + @") WHERE @class = """ + EdgeClassNames.Needs + @"""").ToList();

                    ODocument correspondingEdge = null;
                    List<RecipeIngredientEdge> recipeIngredients = new List<RecipeIngredientEdge>();
                    //First find correct edge for every ingredent then make an object for that.
                    if (ingredients.Count > 0 && edges.Count > 0)
                    {
                        foreach (ODocument _ingrDoc in ingredients)
                        {
                            // Pairs an ingredient with the first Needs edge whose in side is that
                            // ingredient. An ingredient without an edge is left out of the JSON.
                            correspondingEdge = edges.Find(n => (ORID)n["in"] == _ingrDoc.ORID);
                            if (correspondingEdge != null)
                            {

                                RecipeIngredientEdge riEdge = new RecipeIngredientEdge(_ingrDoc, correspondingEdge);
                                recipeIngredients.Add(riEdge);
                            }
                        }
                        // The Ingredients column is filled only when the recipe has both
                        // ingredients and edges; otherwise it stays empty.
                        string recipeIngredientListJSONString = JsonConvert.SerializeObject(recipeIngredients);
                        worksheet.Cells[rowIndex, headerEndColumn].Value = recipeIngredientListJSONString;
                    }
                }

                worksheet.Cells[worksheet.Dimension.Address].AutoFitColumns();




                if (worksheetCount == package.Workbook.Worksheets.Count)
                    worksheet = package.Workbook.Worksheets.Add("Headers");
                else
                    worksheet = package.Workbook.Worksheets[worksheetCount];
                worksheetCount++;

                worksheet.Name = "Headers";

                List<ODocument> _headers = Book.Database.Select().From(VertexClassNames.Header).ToList();

                rowIndex = 1;
                worksheet.Cells[rowIndex, 1].Value = "ORID";
                worksheet.Cells[rowIndex, 2].Value = "HeaderLink";
                worksheet.Cells[rowIndex, 3].Value = "HeaderLinkORID";
                worksheet.Cells[rowIndex, 4].Value = "TemplateORID";
                worksheet.Cells[rowIndex, 5].Value = "Description";
                worksheet.Cells[rowIndex, 6].Value = "Code";
                worksheet.Cells[rowIndex, 7].Value = "Wildcard";

                headerEndColumn = 7;
                worksheet.Cells[rowIndex, 1, rowIndex, headerEndColumn].StyleName = "Headers";


                List<ODocument> docs_;
                foreach (ODocument header in _headers)
                {
                    rowIndex++;

                    worksheet.Cells[rowIndex, 1].Value = header.ORID;
                    worksheet.Cells[rowIndex, 5].Value = (header[PropertyNames.Desc]).ToString();
                    worksheet.Cells[rowIndex, 6].Value = (header[PropertyNames.Code]).ToString();
                    worksheet.Cells[rowIndex, 7].Value = (header[PropertyNames.Wildcard]).ToString();




                    //Get template or parent header
                    docs_ = Book.Database.Query(@"TRAVERSE in(""" + EdgeClassNames.TemplateLink + @""") FROM " + header.ORID.ToString());
                    // The traverse result starts with the header itself, so a second record means
                    // a template links to it. Such a header is a root: columns 2 and 3 get an
                    // underscore and column 4 gets the template ORID.
                    if (docs_.Count > 1) //If more that means its root.
                    {
                        worksheet.Cells[rowIndex, 2].Value = "_";
                        worksheet.Cells[rowIndex, 3].Value = "_";
                        worksheet.Cells[rowIndex, 4].Value = (docs_[1].ORID).ToString();

                    }
                    else
                    {

                        // A header that is not a root is looked up over HeaderLink, and its
                        // parent's ORID and description are written. A header with neither link
                        // keeps columns 2 to 4 empty.
                        docs_ = Book.Database.Query(@"TRAVERSE in(""" + EdgeClassNames.HeaderLink + @""") FROM " + header.ORID.ToString());
                        if (docs_.Count > 1)
                        {
                            worksheet.Cells[rowIndex, 2].Value = (docs_[1].ORID).ToString();
                            worksheet.Cells[rowIndex, 3].Value = (docs_[1][PropertyNames.Desc]).ToString();
                            worksheet.Cells[rowIndex, 4].Value = "-";
                        }
                    }


                }

                worksheet.Cells[worksheet.Dimension.Address].AutoFitColumns();

                // The file is named after Book.Name with any folder and extension removed. For
                // example, Kitchen.v2 becomes ExportPath\Kitchen.xlsx.
                Stream stream = File.Create(ExportPath + Path.DirectorySeparatorChar.ToString() + Path.GetFileNameWithoutExtension(Book.Name) + ".xlsx");
                package.SaveAs(stream);
                stream.Close();
            }
        }
    }
}
