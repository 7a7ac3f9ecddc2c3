/*
 * Stores calculation steps as vertices in the graph database and evaluates them per object with
 * mXparser. InDbByJSON creates or updates a step together with its HasParam edges to named
 * parameter vertices. Each edge carries the alias the formula uses, and errors are collected and
 * returned rather than thrown. ByModel rebuilds the steps reachable from a processed model,
 * parsing each stored formula and mapping every alias to the shared GUID of a CAD parameter.
 * Calculate then reads those GUIDs' values from one object, sets them as arguments and evaluates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Orient.Client;
using Newtonsoft.Json;
using Autodesk.DesignScript.Runtime;
using org.mariuszgromada.math.mxparser;
using System.Data;
using System.Security.Cryptography;

namespace DynamoBIMCookbook
{
    /// <summary>
    /// Rekenstap
    /// </summary>
    public class Calculation : baseItem
    {

        #region Properties ---------------------------------------------------------------

        /// <summary>
        /// These properties read the loaded vertex document; UpdateInDb writes to the database
        /// without changing that document.
        /// </summary>
        public string Formula
        {
            get { return _vertex[PropertyNames.Form].ToString(); }
        }

        /// <summary>
        /// Holds the constants as a JSON array string, as written by
        /// CalculationDefinition.ConstantsAsJSON.
        /// </summary>
        public string Constants
        {
            get { return _vertex[PropertyNames.Const].ToString(); }
        }


        public string Parameters
        {
            get { return _vertex[PropertyNames.Parameters].ToString(); }
        }

        public string Units
        {
            get { return _vertex[PropertyNames.Units].ToString(); }
        }

        #endregion

        #region Private properties -------------------------------------------------------

        /// <summary>
        /// Mappinglijst parameters in parameters referenties (keys) en daarbij behorende guid (values).
        /// </summary>
        Dictionary<string, string> _parameterArgumentDictionary;

        /// <summary>
        /// mXparser rekenformule behorende bij rekenstap.
        /// </summary>
        org.mariuszgromada.math.mxparser.Function _calculation;

        #endregion

        #region Private constructors -----------------------------------------------------

        /// <summary>
        /// Writes a new Calc vertex from the definition and stores the constants as a JSON string.
        /// Only the vertex is set: no mXparser function and no parameter map are built, so
        /// Calculate needs an instance made by the other constructor.
        /// </summary>
        [IsVisibleInDynamoLibrary(false)]
        internal Calculation(Book Book, CalculationDefinition Definition) : base(Book)
        {
            _vertex = null;

            if(Owner != null )
            {
                _vertex = Owner.Database.Create.Vertex(VertexClassNames.Calc).
                    Set(PropertyNames.Name, Definition.Name).
                    Set(PropertyNames.Desc, Definition.Description).
                    Set(PropertyNames.Form, Definition.Formula).
                    Set(PropertyNames.Parameters, Definition.Parameters).
                    Set(PropertyNames.Const, Definition.ConstantsAsJSON).
                    Set(PropertyNames.Units, Definition.Units).
                    Run();
            }
            
        }

        /// <summary>
        /// Rebuilds a step from a stored vertex. The formula's first character becomes the one
        /// declared argument, starting at 0, so an empty formula throws here. Example: "a*b+c"
        /// declares a, while b and c are added later by a constant or by AddParameter.
        /// </summary>
        internal Calculation(Book Book, ODocument Vertex) : base(Book)
        {
            _vertex = Vertex;

            Argument argument = new Argument(Formula[0].ToString(), 0);
            _calculation = new org.mariuszgromada.math.mxparser.Function("Herinnering", Formula, argument);

            // An empty constants list serializes as "[]", so this skips parsing when no constants
            // were stored.
            if(Constants != "[]")
            {
                // Constants bevatten constanten die los van de parameters gedefinieerd zijn.
                string jsonDoc = "{\"Constants\":" + this.Constants + "}";
                // The bare array is wrapped in an object with a Constants key so that it binds to
                // ConstantsList.
                ConstantsList CL = JsonConvert.DeserializeObject<ConstantsList>(jsonDoc);

                if (CL.Count > 0)
                {
                    for (int i = 0; i < CL.Count; ++i)
                    {
                        // A constant for the leading argument sets that argument's value; any
                        // other alias becomes a new function argument holding the constant. Values
                        // are floats widened to double, so 0.1 arrives as about 0.10000000149.
                        if (CL.ParamInFormula(i) == argument.getArgumentName())
                        {
                            argument.setArgumentValue(CL.Value(i));
                        }
                        else
                        {
                            _calculation.defineArgument(CL.ParamInFormula(i), CL.Value(i));
                        }
                    }
                }
            }
        }

        #endregion

        #region Public constructors ------------------------------------------------------

        /// <summary>
        /// The output keys are fixed by MultiReturn. For null JSON the Error entry is a string;
        /// otherwise it is a list of messages.
        /// </summary>
        [MultiReturn(new[] { "Calculation", "Error" })]
        public static Dictionary<string, object> InDbByJSON(Book Book, string JSON)
        {
            if (JSON == null)
                return new Dictionary<string, object>
            {
                { "Calculation", null },
                { "Error", "JSON is null" }
            };

            // Initialisatiecheck.
            List<string> Error = new List<string>();

            // Parse de headerdefinitie uit json.
            CalculationDefinition Definition = JsonConvert.DeserializeObject<CalculationDefinition>(JSON);

            // Probeer 'm te vinden in de database.
            var result = Book.Database.Select().
                From(VertexClassNames.Calc).
                Where(new[] { "@rid" }).Equals(Definition.ORID).
                ToList();

            // Nieuw of bestaand?
            Calculation Calculation;
            // A definition ORID that matches no Calc record creates a new step rather than
            // failing.
            if (result.Count == 0)
            {
                // Situatie: Nieuw object.
                try
                {
                    // If creating the vertex throws, the catch below returns a null Calculation.
                    // Failures on later edges are only recorded in Error.
                    Calculation = new Calculation(Book, Definition);

                    foreach (CalculationParameter CalculationParameter in Definition.CalculationParameters)
                    {
                        // Parameters are found by their Name field; the name is escaped because it
                        // sits in double quotes.
                        List<ODocument> resultParameters = Book.Database.Query(CRUD.Select("Parameters", "Name = \"" + CRUD.EscapeString(CalculationParameter.AssociatedParam) + "\"", false));

                        // Zero matches and several matches are both reported and skipped, so the
                        // step is still returned with fewer edges.
                        if (resultParameters.Count == 0)
                            Error.Add(CalculationParameter.AssociatedParam + " is missing in database");

                        if (resultParameters.Count == 1)
                        {
                            try
                            {
                                // The edge stores the alias used in the formula, which ByModel
                                // later reads back to name the argument.
                                Book.Database.Create.Edge(EdgeClassNames.HasParam).
                                    From(Calculation.ORID).
                                    To(resultParameters[0].ORID).
                                    Set(PropertyNames.VarInFor, CalculationParameter.ParamInFormula).
                                    Run();
                            } catch(Exception ex)
                            {
                                Error.Add(ex.Message);
                            }
                        }
                        else if (resultParameters.Count > 1)
                            Error.Add(String.Format("Parameter {0} not unique by name", CalculationParameter.AssociatedParam));
                    }
                    
                    return new Dictionary<string, object>
                    {
                        { "Calculation", Calculation },
                        { "Error", Error }
                    };
                }
                catch (Exception ex)
                {
                    Error.Add(ex.Message);
                    return new Dictionary<string, object>
                    {
                        { "Calculation", null },
                        { "Error", Error }
                    };
                }
            }
            else
            {
                //Situatie: Rekenstap bestaat al.
                Calculation = new Calculation(Book, result[0]);

                // Stap 1: Object updaten; a failed update is reported in Error.
                string updateError = Calculation.UpdateInDb(Definition);
                if (updateError != null)
                    Error.Add(updateError);

                // Stap 2: Edges (parameters) updaten.
                List<ODocument> resultParameters = Book.Database.Select("EXPAND(in)").
                    From(EdgeClassNames.HasParam).
                    Where(new[] { "out" }).Equals(Calculation.ORID).
                    ToList();

                //  Stap 2A: Loop bestaand en kijk of parameters nog bestaan in JSON.
                foreach (var CalculationParameter in resultParameters)
                {
                    // A linked parameter survives only if some definition entry names it.
                    // Otherwise the edges from the step to that vertex are deleted.
                    bool Exists = false;
                    for (int i = 0; i < Definition.CalculationParameters.Count && !Exists; ++i)
                    {
                        if (Definition.CalculationParameters[i].AssociatedParam ==
                            CalculationParameter[PropertyNames.Name].ToString())
                            Exists = true;
                    }
                    if (!Exists)
                        Book.Database.Delete.
                            Edge().
                            From(Calculation.ORID).
                            To(CalculationParameter.ORID).
                            Run();
                }

                //  Stap 2B: Loop nieuwe definities en kijk of de parameters bestaan.
                // Stap 2C: -> Bestaan ze al: niks doen.
                // Stap 2D: -> Bestaan ze niet: aanmaken op de normale manier.

                // Stap 2B: Probeer een haalbaar lijstje van pararameters te maken.
                List<string> currentNames = resultParameters.Select(n => n[PropertyNames.Name].ToString()).ToList();

                // Links are matched by parameter name alone, so an existing edge keeps its stored
                // alias even if the definition gives a new ParamInFormula. currentNames still
                // holds names just deleted, which has no effect because those are absent from the
                // definition.
                foreach(var CalculationParameter in Definition.CalculationParameters)
                {
                    if(!currentNames.Contains(CalculationParameter.AssociatedParam))
                    {
                        // Unlike the new-step path, this lookup goes through the query builder on
                        // the Parameters vertex class instead of an escaped SQL string.
                        List<ODocument> PossibleNewParameters = Book.Database.Select().From(VertexClassNames.Parameters)
                            .Where(new[] { PropertyNames.Name }).Equals(CalculationParameter.AssociatedParam).ToList();

                        // The same zero, one and many cases as for a new step apply here.
                        if (PossibleNewParameters.Count == 0)
                            Error.Add(CalculationParameter.AssociatedParam + " is missing in database");

                        if (PossibleNewParameters.Count == 1)
                        {
                            try
                            {
                                Book.Database.Create.Edge(EdgeClassNames.HasParam).
                                    From(Calculation.ORID).
                                    To(PossibleNewParameters[0].ORID).
                                    Set(PropertyNames.VarInFor, CalculationParameter.ParamInFormula).
                                    Run();
                            }
                            catch (Exception ex)
                            {
                                Error.Add(ex.Message);
                            }
                        }
                        
                        else if (PossibleNewParameters.Count > 1)
                            Error.Add(String.Format("Parameter {0} not unique by name", CalculationParameter.AssociatedParam));
                    }

                }


                // The returned instance was parsed from the stored formula before the update, so
                // its formula can differ from the one just written.
                return new Dictionary<string, object>
                    {
                        { "Calculation", Calculation },
                        { "Error", Error }
                    };
            }
        }

        #endregion

        #region Internal methods ---------------------------------------------------------

        /// <summary>
        /// Returns null rather than an empty list when Model is null or when no step is reachable.
        /// </summary>
        internal static List<Calculation> ByModel(ProcessedModel Model)
        {
            if(Model == null) return null;

            string query;
            // Walks outgoing HasPObject, BasedOnRecipe, Needs and CalculatedBy edges from the
            // model to any depth, then keeps each Calc record once.
            query = CRUD.Traverse(Model.RID,
                            new List<string> { EdgeClassNames.HasPObject,
                            EdgeClassNames.BasedOnRecipe,
                            EdgeClassNames.Needs,
                            EdgeClassNames.CalculatedBy }, true, false);
            query = CRUD.SelectDistinct(query, "@class = \"" + VertexClassNames.Calc + "\"", true);

            List<ODocument> listCalc = Model.Owner.Database.Query(query);

            if (listCalc == null || listCalc.Count == 0) return null;

            List<Calculation> result = new List<Calculation>(listCalc.Count);

            for(int i=0; i<listCalc.Count; ++i)
            {
                // Model.Owner supplies the book; this constructor parses the stored formula and
                // constants.
                Calculation Calculation = new Calculation(Model.Owner, listCalc[i]);
                // Following both the vertices and the edges of HasParam and UsesCADParameter
                // yields Parameters and RevitParams vertices, plus the edges that link them, which
                // the maps below need.
                query = CRUD.TraverseE(Calculation.RID, new List<string> { EdgeClassNames.HasParam, EdgeClassNames.UsesCADParameter }, 
                    new List<string> { EdgeClassNames.HasParam, EdgeClassNames.UsesCADParameter }, true, false);

                List<ODocument> listParam = Model.Owner.Database.Query(query);
                // The traversal also returns the step itself, so more than one record is needed
                // before any link exists. A step with no links gets no parameters.
                if(listParam != null && listParam.Count > 1)
                {
                    Dictionary<ORID, string> hasParam = new Dictionary<ORID, string>();
                    Dictionary<ORID, ODocument> Parameters = new Dictionary<ORID, ODocument>();
                    Dictionary<ORID, ODocument> RevitParams = new Dictionary<ORID, ODocument>();
                    Dictionary<ORID, ORID> uses = new Dictionary<ORID, ORID>();
                    // Records are sorted by class: HasParam edges map a parameter RID to its
                    // alias, and UsesCADParameter edges map a parameter RID to a CAD parameter
                    // RID. Add throws on a repeated key, such as two HasParam edges into one
                    // parameter, and that exception leaves ByModel.
                    foreach (var e in listParam)
                    {
                        if (e.OClassName == VertexClassNames.Parameters) Parameters.Add(e.ORID, e); 
                        else
                            if (e.OClassName == VertexClassNames.RevitParams) RevitParams.Add(e.ORID, e); 
                        else
                            if (e.OClassName == EdgeClassNames.HasParam) hasParam.Add((ORID)e[PropertyNames.In], e[PropertyNames.VarInFor].ToString()); 
                        else
                            if (e.OClassName == EdgeClassNames.UsesCADParameter) uses.Add((ORID)e[PropertyNames.Out], (ORID)e[PropertyNames.In]); 
                    }

                    // Each parameter is joined from alias to CAD parameter to shared GUID. A
                    // parameter lacking either edge makes the indexer throw KeyNotFoundException.
                    // Example: alias b on parameter #20:1, which uses #30:4 with SharedGuid g,
                    // adds b mapped to g.
                    foreach (var vertex in Parameters)
                    {
                        var CADOrid = uses[vertex.Key];
                        var CADVertex = RevitParams[CADOrid];
                        var CADPar = hasParam[vertex.Key];
                        Calculation.AddParameter(CADPar, CADVertex[PropertyNames.SharedGuid].ToString());
                    }
                }

                result.Add(Calculation);
            }

            return result;
        }

        /// <summary>
        /// Toevoegen parameter aan expressie.
        /// </summary>
        /// <param name="ParameterInFormula">Variabelalias in expressie (string).</param>
        /// <param name="Identifier">Identifier (CAD-resource).</param>
        private void AddParameter(string ParameterInFormula, string Identifier)
        {
            // The map is created lazily, so it stays null for a step that never gets a parameter.
            if(_parameterArgumentDictionary == null)
                _parameterArgumentDictionary = new Dictionary<string, string>();

            // An alias already added keeps its first parameter.
            if (!_parameterArgumentDictionary.ContainsKey(ParameterInFormula))
            {
                _parameterArgumentDictionary.Add(ParameterInFormula, Identifier);

                // An alias already declared, such as the formula's leading argument or a constant,
                // keeps its value. Any other alias is declared at 0 and filled in by Calculate.
                if (_calculation.getArgument(ParameterInFormula) == null)
                {
                    _calculation.defineArgument(ParameterInFormula, 0);
                }
            }
        }

        /// <summary>
        /// Adds HasParam edges from a JSON parameter list without checking for existing ones.
        /// Returns the new edges' RIDs and the messages under the key Errors, whereas the other
        /// methods use Error.
        /// </summary>
        [MultiReturn(new[] { "Edges", "Errors" })]
        internal static Dictionary<string, object> AddParameterEdgesInDb(Calculation Calculation, string Parameters)
        {
            // Initialisatiecheck.
            List<string> Edges = new List<string>();
            List<string> Error = new List<string>();

            // Parse de parameterdefinitie uit json.
            CalculationParameterList Definition = JsonConvert.DeserializeObject<CalculationParameterList>(Parameters);

            // Loop doorheen defintie's.
            foreach(var CalculationParameter in Definition.CalculationParameters)
            {
                // Zoek in database.
                List<ODocument> resultParameters = Calculation.Owner.Database.Query(CRUD.Select("Parameters", "Name = \"" + CRUD.EscapeString(CalculationParameter.AssociatedParam) + "\"", false));

                // Niet gevonden.
                if (resultParameters.Count == 0)
                    Error.Add(CalculationParameter.AssociatedParam + " is missing in database");

                // Precies 1 gevonden.
                if (resultParameters.Count == 1)
                {
                    // Edges receives a RID only for an edge that was actually created.
                    try
                    {
                        // Versuch.
                        OEdge edgeHasParam = Calculation.Owner.Database.Create.Edge(EdgeClassNames.HasParam).
                            From(Calculation.ORID).
                            To(resultParameters[0].ORID).
                            Set(PropertyNames.VarInFor, CalculationParameter.ParamInFormula).
                            Run();

                        // Edge toevoegen.
                        Edges.Add(edgeHasParam.ORID.RID);
                    }
                    catch (Exception ex)
                    {
                        // Foutregistratie.
                        Error.Add(ex.Message);
                    }
                }
                // Meer dan 1 gevonden.
                else if (resultParameters.Count > 1)
                    // Foutregistratie.
                    Error.Add(String.Format("Parameter {0} not unique by name", CalculationParameter.AssociatedParam));
            }
            
            // Uitvoer.
            return new Dictionary<string, object>
            {
                { "Edges", Edges },
                { "Errors", Error }
            };
        }

        /// <summary>
        /// Returns null on success or the exception message on failure.
        /// </summary>
        internal string UpdateInDb(CalculationDefinition Definition)
        {
            // Overwrites all six stored fields with the definition's values. HasParam edges are
            // left to the caller.
            try
            {
                Owner.Database.Update(ORID).
                    Set(PropertyNames.Name, Definition.Name).
                    Set(PropertyNames.Desc, Definition.Description).
                    Set(PropertyNames.Form, Definition.Formula).
                    Set(PropertyNames.Const, Definition.ConstantsAsJSON).
                    Set(PropertyNames.Parameters, Definition.Parameters).
                    Set(PropertyNames.Units, Definition.Units).
                    Run();

            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            return null;
        }

        /// <summary>
        /// Uitvoeren rekenstap op basis van object en daarbij horende eigenschappen.
        /// </summary>
        /// <param name="Object">Gewenste object.</param>
        /// <returns>Resultaat rekenstap (als string).</returns>
        [IsVisibleInDynamoLibrary(false)]
        internal string Calculate(ProcessedObject Object)
        {
            // A one-character formula is a bare alias: the object's value for its GUID is returned
            // as text without parsing, so non-numeric values pass through. It takes the first map
            // entry, so the map must hold at least one alias.
            if (this.Formula.Length == 1)
            {
                String argu = _parameterArgumentDictionary.Keys.ToList()[0];

                var resultString = (Object.ParameterValue(_parameterArgumentDictionary[argu]) ??
                    throw new FormatException($"Object {Object.ObjectId} has no value of parameter {_parameterArgumentDictionary[argu]}")).Value;
                return resultString;
            }

            // Stap 1. Loop doorheen paramaters.
            foreach (KeyValuePair<string, string> Param in _parameterArgumentDictionary)
            {
                // Stap 2. Zoek argument.
                Argument ar = _calculation.getArgument(Param.Key);
                // Aliases that have no declared argument are skipped.
                if (ar != null)
                {
                    // Stap 2. Zoek gekoppelde parameter in object.
                    string sharedGuid = Param.Value;

                    // Stap 3. Lees waarde.
                    string valueData = Object.ParameterValue(sharedGuid)?.Value;

                    // Stap 4. Zet waarde in formule.
                    try
                    {
                      // double.Parse uses the current culture, so the value's decimal separator
                      // must match it.
                      ar.setArgumentValue(double.Parse(valueData));
                    }
                    catch
                    {
                      // A value that is missing or not a number stops the calculation, rather than
                      // leaving the argument at the previous object's value.
                      throw new FormatException($"Value \"{valueData}\" of parameter {sharedGuid} on object {Object.ObjectId} is not a number");
                    }

                    // Stap 4. Loop weer..

                }
            }

            // Stap 5. Bereken.
            double result = _calculation.calculate();

            // A NaN result, which mXparser gives for an expression it cannot evaluate, is returned
            // as 0. Example: a*b with a set to 2 and b to 3 returns "6".
            if (Double.IsNaN(result))
            {
                result = 0;
            }

            // Stap 7. Retourneer.
            return result.ToString();
        }

        #endregion

    }

#region JSON Classes ----------------------------------------------------------------

    /// <summary>
    /// Binding target for the constants JSON array once it is wrapped in a Constants object; the
    /// accessors index that list directly.
    /// </summary>
    class ConstantsList
    {
        [JsonProperty("Constants")]
        internal List<Constant> Constants { get; set; }

        internal ConstantsList()
        {
            Constants = new List<Constant>();
        }

        internal int Count { get { return Constants.Count; } }

        internal string ParamInFormula(int i) { return Constants[i].ParamInFormula; }

        /// <summary>
        /// Values are stored as float, so they carry only single precision.
        /// </summary>
        internal float Value(int i) { return Constants[i].Value; }
    }

    /// <summary>
    /// Meta voor JSON class.
    /// </summary>
    class CalculationDefinition
    {
        #region Internal auto-properties -------------------------------------------------

        /// <summary>
        /// ORID van gewenste Calculation (class).
        /// </summary>
        [JsonProperty("ORID")]
        internal string ORID;

        /// <summary>
        /// Naam Calculation.
        /// </summary>
        [JsonProperty("Name")]
        internal string Name;

        /// <summary>
        /// Omschrijving Calculation.
        /// </summary>
        [JsonProperty("Description")]
        internal string Description;

        /// <summary>
        /// Rekenformule Calculation.
        /// </summary>
        [JsonProperty("Formula")]
        internal string Formula;

        /// <summary>
        /// Gebruikte parameters van Calculation.
        /// </summary>
        [JsonProperty("Parameters")]
        internal string Parameters;

        /// <summary>
        /// Constanten.
        /// </summary>
        [JsonProperty("Constants")]
        internal List<Constant> Constants;

        /// <summary>
        /// Parameters.
        /// </summary>
        [JsonProperty("CalculationParameters")]
        internal List<CalculationParameter> CalculationParameters;

        /// <summary>
        /// Eenheden.
        /// </summary>
        [JsonProperty("Units")]
        internal string Units;

        #endregion

        #region Private properties -------------------------------------------------------

        /// <summary>
        /// Constanten als JSON.
        /// </summary>
        internal string ConstantsAsJSON
        {
            // The constructor's empty list serializes to "[]", the value the Calculation
            // constructor treats as no constants.
            get
            {
                return JsonConvert.SerializeObject(Constants);
            }
        }

        #endregion

        #region Constructors -------------------------------------------------------------

        /// <summary>
        /// Empty class constructor.
        /// </summary>
        internal CalculationDefinition()
        {
            // Starting with empty lists means JSON that omits either key can still be iterated and
            // serialized without null checks.
            Constants = new List<Constant>();
            CalculationParameters = new List<CalculationParameter>();
        }

        #endregion
    }

    /// <summary>
    /// One named constant: the formula alias it binds to and its value.
    /// </summary>
    class Constant
    {
        [JsonProperty("ParamInFormula")]
        internal string ParamInFormula;
        [JsonProperty("Value")]
        internal float Value;
    }

    #endregion

}
