/*
 * Accumulates the value of one ingredient of a processed recipe over several objects, then writes
 * it as a PIngredient vertex. Calculation is called once per object and folds each result into
 * _value according to the ingredient's group formula. StoreInDb then saves that value, the
 * calculation description and the ingredient details, and links the vertex from the parent recipe.
 */
using Autodesk.DesignScript.Runtime;
using Orient.Client;
using Orient.Client.API.Query.Interfaces;
using System;

namespace DynamoBIMCookbook
{
    public class ProcessedIngredient : baseItem
    {
        Ingredient _ingredient;
        string _value;
        /// <summary>
        /// Running count shared by count(), avg() and countunityvalue().
        /// </summary>
        int _count;
        string _calculationDefinition;
        internal ProcessedIngredient(ProcessedRecipe Recipe, Ingredient Ingredient) :
            base(Recipe.Owner)
        {
            _ingredient = Ingredient;
            SetParent(Recipe);
            _count = 0;
        }
        internal void Calculation(Calculation Calculation, ProcessedObject Object,bool IsFirst )
        {
            string result = Calculation.Calculate(Object);
            _calculationDefinition = Calculation.Description;

            // collate the value : sum(prev_value,new_value), avg
            if (_ingredient.GroupFormula != "")
            {
                // With an empty formula the else branch overwrites, so the last result wins;
                // otherwise the formula decides how results combine.
                switch (_ingredient.GroupFormula)
                {
                    case "sum()":
                        {
                            if (_value == null)
                            {
                                _value = result;
                            }
                            else
                            {
                                // sum() adds as doubles and stores text again; parsing and
                                // formatting follow the current culture.
                                _value = (double.Parse(_value) + double.Parse(result)).ToString();
                            }
                        }
                        break;
                    case "count()":
                        _count += 1;
                        _value = _count.ToString();
                        break;
                    case "avg()":
                        if (_value == null)
                        {
                            _value = result;
                            _count = 1;
                        }
                        else
                        {
                            // avg() keeps a running mean. A value of 4 over 1 object and a new
                            // result of 10 give (4×1+10)/2 = 7, with the count now 2.
                            double temp = ((double.Parse(_value)) * _count);
                            _count += 1;
                            temp = (temp + double.Parse(result)) / _count;
                            _value = temp.ToString();
                        }
                        break;
                    case "countunityvalue()":
                        // countunityvalue() pairs the count with the latest result only, for
                        // example 3 x 12.5.
                        _count += 1;
                        // count
                        _value = _count.ToString() + " x " + result;
                        break;
                    case "firstOf()":
                        // firstOf() keeps only the result from the call marked IsFirst; an unknown
                        // formula leaves _value unchanged.
                        if (IsFirst)
                            _value = result;
                        break;
                    default:
                        break;
                }
            }
            else
                _value = result;

        }

        internal void StoreInDb()
        {
            if (Owner != null)
            {
                var newVertex = Owner.Database.Create.Vertex(VertexClassNames.PIngredient);
                newVertex.Set(PropertyNames.Name, _ingredient.Name);
                newVertex.Set(PropertyNames.Desc, _ingredient.Description);
                newVertex.Set(PropertyNames.Remark, _ingredient.Remark);
                // Joins CalculationOption, RecipeCode and RecipeCodeIndex with dots; for example,
                // A, 2130 and 1 give A.2130.1.
                newVertex.Set("InternalCode", $"{_ingredient.CalculationOption}.{_ingredient.RecipeCode}.{_ingredient.RecipeCodeIndex}");
                newVertex.Set(PropertyNames.EstimateCode, _ingredient.RecipeCode);
                // Reads Units from the ingredient's Calculation, which Ingredient only sets
                // through SetCalculation.
                newVertex.Set(PropertyNames.Units, _ingredient.Calculation.Units);
                newVertex.Set(PropertyNames.CalcDef, _calculationDefinition);
                newVertex.Set(PropertyNames.Value, _value);
                // The HasPIngredient edge starts at the parent ProcessedRecipe's vertex, so that
                // recipe must already be stored.
                _vertex = newVertex.Run();
                // added the hasPing edge
                Owner.Database.Create.Edge(EdgeClassNames.HasPIngredient).From(Parent.ORID).To(_vertex.ORID).Run();
            }
        }
    }
}
