using System;
using System.Collections.Generic;

using Autodesk.DesignScript.Runtime;
using Orient.Client;
using Orient.Client.API.Query.Interfaces;
using Newtonsoft.Json;

namespace DynamoBIMCookbook
{
    internal class Definition
    {
        /// <summary>
        /// The JSON key is "ShareGuid", matching the literal written in the constructor below;
        /// renaming either breaks SharedGuid lookups.
        /// </summary>
        [JsonProperty("ShareGuid")]
        internal String SharedGuid;
    }
    
    internal class ParamOrigin
    {
        [JsonProperty("Type")]
        internal string Type;
        [JsonProperty("Definition")]
        internal Definition definition;

        /// <summary>
        /// Pre-creating the nested object keeps definition non-null when the JSON has no Definition
        /// key.
        /// </summary>
        internal ParamOrigin()
        {
            definition = new Definition();
        }

    }
    /// <summary>
    /// Object representing a Revit Parameter
    /// </summary>
    public class ProcessedParameter : baseItem
    {

        /// <summary>
        /// Value of the processed parameter
        /// </summary>
        public string Value
        {
            get
            {
                return _vertex[PropertyNames.Value].ToString();
            }
        }

        internal string SharedGuid
        {
            get
            {
                // Parses the stored definition on every read; the stored text uses single quotes,
                // which Json.NET accepts.
                ParamOrigin _json = JsonConvert.DeserializeObject<ParamOrigin>(_vertex[PropertyNames.Definition].ToString());
                return _json.definition.SharedGuid;
            }
        }


        internal ProcessedParameter(ProcessedObject parent, RevitParameter parameter, string value) : base(parent.Owner)
        {
            if (Owner != null)
            {
                IOCreateVertex _op = Owner.Database.Create.Vertex(VertexClassNames.PParameter);
                _op.Set<String>(PropertyNames.Name, parameter.NameInDb);
                _op.Set<String>(PropertyNames.Desc, parameter.Description);
                _op.Set<String>(PropertyNames.Units, parameter.Units);
                // Built by concatenation, so a shared GUID containing a quote produces JSON that
                // SharedGuid cannot parse.
                _op.Set<String>(PropertyNames.Definition, "{'Type': 'RVT', 'Definition':{ 'ShareGuid': '"+ parameter.SharedGuid + "' }}");
                _op.Set<String>(PropertyNames.Value, value);
                _vertex = _op.Run();
                Owner.Database.Create.Edge(EdgeClassNames.HasPParam)
                .From(parent.ORID)
                .To(_vertex.ORID)
                .Run();
            }
        }

        /// <summary>
        /// Wraps an existing vertex without writing anything to the database.
        /// </summary>
        internal ProcessedParameter(ProcessedObject parent, ODocument vertex) : base(parent.Owner, vertex)
        {
        }

        /// <summary>
        /// Creates a Processed Parameter based on a Revit Parameter
        /// </summary>
        /// <param name="ProcessedObject">Processed Object, that the parameter relates to</param>
        /// <param name="Parameter">Revit Parameter</param>
        /// <param name="Value">Value as string</param>
        /// <returns></returns>
        public static ProcessedParameter ByRevitParam( ProcessedObject ProcessedObject, RevitParameter Parameter,string Value)
        {
            if(ProcessedObject == null || Parameter == null)
            {
                throw new InvalidOperationException("ProcessedObject or Parameter is null");
            }               

            return new ProcessedParameter(ProcessedObject, Parameter, Value);
        }

        /// <summary>
        /// Creates a dictionary with Processed PArameters based on a Processed Object, and the list of requried Revit Parameters and values
        /// </summary>
        /// <param name="ProcessedObject"></param>
        /// <param name="Parameters"></param>
        /// <param name="Values"></param>
        /// <returns></returns>
        public static Dictionary<string,ProcessedParameter> ByRevitParametersAndValues(ProcessedObject ProcessedObject, Dictionary<string,RevitParameter> Parameters, Dictionary<string,string> Values)
        {
            if (ProcessedObject == null)
            {
                throw new InvalidOperationException("ProcessedObject is null");
            }

            // More values than parameters returns null rather than throwing, so callers collecting
            // these results can receive null entries; a parameter without a value is stored below.
            if (Values.Count > Parameters.Count) return null;
         
            Dictionary<string, ProcessedParameter> ProcessedParameters = new Dictionary<string, ProcessedParameter>();
            foreach (KeyValuePair<String, RevitParameter> kvp in Parameters)
            {
                ProcessedParameter _parameter = null;
                // A parameter without a value is stored with the literal text "null", not a
                // database null.
                if (Values.ContainsKey(kvp.Key))
                {
                   _parameter = new ProcessedParameter(ProcessedObject, kvp.Value, Values[kvp.Key]);
                }
                else
                {
                  _parameter = new ProcessedParameter(ProcessedObject, kvp.Value, "null");
                }
                // Results are keyed by the new vertex RID, which is unique per created parameter.
                if(_parameter != null) ProcessedParameters.Add(_parameter.RID, _parameter);
            }
            return ProcessedParameters;
        }

        /// <summary>
        /// Creates a List of  Dictionaries with Processed PArameters based on a Processed Object, and the list of requried Revit Parameters and values
        /// <para>It is important that lists are of equal length</para>
        /// </summary>
        /// <param name="ProcessedObjects"></param>
        /// <param name="Parameters"></param>
        /// <param name="Values"></param>
        /// <returns></returns>
        public static List<Dictionary<string, ProcessedParameter>> ByListOfProcessedObjects(List<ProcessedObject> ProcessedObjects, List<Dictionary<string, RevitParameter>> Parameters, List<Dictionary<string, string>> Values)
        {
            if (ProcessedObjects == null)
            {
                throw new InvalidOperationException("ProcessedObjects is null");
            }

            // The three lists are matched by position, so equal lengths are required before any
            // vertex is written.
            if (Parameters.Count != ProcessedObjects.Count || Values.Count != ProcessedObjects.Count) throw new InvalidOperationException("List size differs");

            List<Dictionary<string, ProcessedParameter>> PrParams = new List<Dictionary<string, ProcessedParameter>>();
            for (int i = 0; i < ProcessedObjects.Count; i++)
            {
                try
                {
                    PrParams.Add(ByRevitParametersAndValues(ProcessedObjects[i], Parameters[i], Values[i]));
                }
                catch (Exception e)
                {
                    // Rethrowing keeps only the message; the original exception type and stack
                    // trace are lost.
                    throw new InvalidOperationException(e.Message);
                }
            }
            return PrParams;
        }

        /// <summary>
        /// Creates a List of Dictionaries with Processed PArameters based on a Processed Object, and the list of requried Revit Parameters and values 
        /// <para>It is important that the lists also need to represent the same recipes</para>
        /// </summary>
        /// <param name="ProcessedObjectsDict"></param>
        /// <param name="ParametersByRecipeDict"></param>
        /// <param name="ValuesDict"></param>
        /// <returns></returns>
        public static List<Dictionary<string, ProcessedParameter>> ByDictOfProcessedObjects(Dictionary<string, Dictionary<string, ProcessedObject>> ProcessedObjectsDict, Dictionary<string, Dictionary<string, RevitParameter>> ParametersByRecipeDict, Dictionary<string, Dictionary<string, Dictionary<string, string>>> ValuesDict)
        {
            if (ProcessedObjectsDict == null)
            {
                throw new InvalidOperationException("ProcessedObjects is null");
            }

            List<Dictionary<string, ProcessedParameter>> PrParams = new List<Dictionary<string, ProcessedParameter>>();
            foreach (KeyValuePair<string, Dictionary<string, ProcessedObject>> kvp1 in ProcessedObjectsDict)
            {
                string RecipeGuid = kvp1.Key;
                // Recipes with no parameter set, and objects with no values entry, are skipped
                // silently instead of raising an error.
                if(ParametersByRecipeDict.ContainsKey(RecipeGuid))
                {
                    Dictionary<string, RevitParameter> _parameters = ParametersByRecipeDict[RecipeGuid];
                    foreach(KeyValuePair<string,ProcessedObject> kvp2 in kvp1.Value)
                    {
                        if (ValuesDict.ContainsKey(RecipeGuid))
                        {
                            if (ValuesDict[RecipeGuid].ContainsKey(kvp2.Key))
                            {
                                try
                                {
                                    PrParams.Add(ByRevitParametersAndValues(kvp2.Value, _parameters, ValuesDict[RecipeGuid][kvp2.Key]));
                                }
                                catch (Exception e)
                                {
                                    throw new InvalidOperationException(e.Message);
                                }
                            }
                        }
                    }
                }
            }

            return PrParams;
        }
        /// <summary>
        /// Retrieves Processed parameters of a Processed Object
        /// </summary>
        /// <param name="Object"></param>
        /// <returns></returns>
        [MultiReturn(new[] { "ProcessedParameters", "Errors" })]
        public static Dictionary<string, object> ByProcessedObject(ProcessedObject Object)
        {
            // Traverse returns the start vertex itself first, followed by the parameter vertices
            // reached over the edges.
            string _q = "traverse out(\"" + EdgeClassNames.HasPParam + "\") from " + Object.ORID.RID;
            List<ODocument> _vertexes = Object.Owner.Database.Query(_q);
            List<string> _errors = new List<string>();
            List<ProcessedParameter> _params = new List<ProcessedParameter>();
            if (_vertexes.Count == 0)
            {
                _errors.Add(string.Format("ProcessedObject {0} missing in database", Object.ORID.RID));
                return new Dictionary<string, object> { { "ProcessedParameters", _params }, { "Errors", _errors } };
            }
            // Drops the starting object vertex so only parameter vertices remain.
            if (_vertexes[0].OClassName == VertexClassNames.PObject) _vertexes.RemoveAt(0);
            if (_vertexes.Count == 0)
            {
                _errors.Add(string.Format("{0} has no processed parameters in database", Object.ORID.RID));
                return new Dictionary<string, object> { { "ProcessedParameters", _params }, { "Errors", _errors } };
            }

            foreach (ODocument _v in _vertexes)
            {
                ProcessedParameter _param = new ProcessedParameter(Object, _v);
                _params.Add(_param);
            }

            return new Dictionary<string, object> { { "ProcessedParameters", _params }, { "Errors", _errors } };
        }
    }
}
