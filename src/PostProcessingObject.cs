/*
 * Loads the unprocessed objects linked to a processed model from its OrientDB database, keeping
 * only those that have a recipe. ByModel runs one traverse from the model's record ID, then a
 * second traverse per object along BasedOnRecipe edges, and wraps each qualifying record in a
 * ProcessedObject. Objects that cannot be used become text messages in a separate errors list.
 */
namespace DynamoBIMCookbook{
    using System.Collections.Generic;
    using System.Linq;
    using Autodesk.DesignScript.Runtime;
    using Orient.Client;

    public class PostProcessingObject{

            public PostProcessingObject(){
            }
            /// <summary>
            /// These output names must match the dictionary keys built at the end, since Dynamo
            /// splits the returned dictionary by them.
            /// </summary>
            [MultiReturnAttribute(new[] { "ProcessedObjects", "Errors"})]
            public static Dictionary<string, object> ByModel(ProcessedModel Model){
                // Only unprocessed vertices of class PObject reachable through HasPObject edges
                // from the model are loaded.
                var query = $"select from( traverse out(\"{EdgeClassNames.HasPObject}\") from {Model.RID}) " +
                              $"where {PropertyNames.Processed} = false and @class = \"{VertexClassNames.PObject}\"";
                var rawObjects = Model.Owner.Database.Query(query);
                var pObjects = new List<ProcessedObject>();
                var errors = new List<string>();
                foreach (var rawObject in rawObjects)
                {
                    query =
                        $"traverse out(\"{EdgeClassNames.BasedOnRecipe}\") from {rawObject.ORID.RID}";
                    var rawObjectRecipe = Model.Owner.Database.Query(query);

                    // An empty result means not even the start record came back, so the object is
                    // reported as an error instead of being kept.
                    if (rawObjectRecipe.Count > 0)
                    {
                        // An OrientDB traverse returns its start record first, the object itself;
                        // it is dropped, and an object with nothing left has no recipe.
                        if (rawObjectRecipe[0].OClassName == VertexClassNames.PObject)
                            rawObjectRecipe.RemoveAt(0);
                        // For example, a result of [PObject, Recipe] leaves [Recipe], so the
                        // object is kept, while [PObject] alone leaves nothing.
                        if (rawObjectRecipe.Count == 0)
                        {
                            errors.Add($"{rawObject.ORID.RID} has no recipe in database");
                            continue;
                        }
                        var pObject = new ProcessedObject(Model, rawObject);
                        pObjects.Add(pObject);
                    }

                    else
                    {
                        errors.Add($"ProcessedModel {rawObject.ORID.RID} missing in database");
                    }
                }
                // Objects and errors are returned together, so one bad object does not stop the
                // rest from loading.
                return new Dictionary<string, object>(){ { "ProcessedObjects", pObjects },  { "Errors", errors } };
            }
    }
}
