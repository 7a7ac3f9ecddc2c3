/*
 * Builds OrientDB SQL query strings by plain concatenation; nothing here runs a query.
 * EscapeString prepares values for double-quoted literals. The Encapsulate helpers render
 * edge-class lists as out, in, outE or inE calls. Traverse, Select and their variants combine
 * those fragments with a from clause, which may itself be a query when Nested wraps it in
 * parentheses. Edge and class names are inserted unescaped.
 */
using System;
using System.Collections.Generic;
using Orient.Client;
using Orient.Client.API.Types;
using Newtonsoft.Json;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using System.Linq.Expressions;
using Autodesk.DesignScript.Runtime;
using System.Security.Cryptography;

namespace DynamoBIMCookbook
{
    /// <summary>
    /// Metaklasse, die statische methode bevat voor het bouwen van queries.
    /// </summary>
    internal static class CRUD
    {

        /// <summary>
        /// Escapen van een waarde voor gebruik binnen een string tussen dubbele aanhalingstekens.
        /// </summary>
        /// <param name="Value">Waarde (String)</param>
        /// <returns>Ge-escapete waarde (String)</returns>
        internal static string EscapeString(string Value)
        {
            // Null passes through as null, which string concatenation turns into nothing inside a
            // query.
            if (Value == null)
                return null;
            // Backslashes are doubled before quotes are escaped; the reverse order would also
            // double the backslash added in front of each quote. Example: a"b\c becomes a\"b\\c.
            return Value.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Example: HasParam and Needs give out("HasParam","Needs"); an empty list gives out().
        /// </summary>
        internal static string EncapsulateOut(List<string> Names)
        {
            string SQLTxt = "out(";
            for (int j = 0; j < Names.Count; ++j)
            {
                var item = Names[j];
                SQLTxt += "\"" + item + "\"";
                // The comma goes only between items, never after the last one.
                if (j < Names.Count - 1)
                    SQLTxt += ",";
            }
            SQLTxt += ")";
            return SQLTxt;
        }

        /// <summary>
        /// Same shape as EncapsulateOut, but follows the outgoing edge records themselves rather
        /// than the vertices they reach.
        /// </summary>
        internal static string EncapsulateOutE(List<string> Names)
        {
            string SQLTxt = "outE(";
            for (int j = 0; j < Names.Count; ++j)
            {
                var item = Names[j];
                SQLTxt += "\"" + item + "\"";
                if (j < Names.Count - 1)
                    SQLTxt += ",";
            }
            SQLTxt += ")";
            return SQLTxt;
        }

        /// <summary>
        /// Follows edges of the given classes backwards, toward the vertices they start from.
        /// </summary>
        internal static string EncapsulateIn(List<string> Names)
        {
            string SQLTxt = "in(";
            for (int j = 0; j < Names.Count; ++j)
            {
                var item = Names[j];
                SQLTxt += "\"" + item + "\"";
                if (j < Names.Count - 1)
                    SQLTxt += ",";
            }
            SQLTxt += ")";
            return SQLTxt;
        }

        internal static string EncapsulateInE(List<string> Names)
        {
            string SQLTxt = "inE(";
            for (int j = 0; j < Names.Count; ++j)
            {
                var item = Names[j];
                SQLTxt += "\"" + item + "\"";
                if (j < Names.Count - 1)
                    SQLTxt += ",";
            }
            SQLTxt += ")";
            return SQLTxt;
        }

        /// <summary>
        /// Example: Traverse("#12:3", "Needs", true, false) gives traverse out("Needs") from #12:3.
        /// </summary>
        internal static string Traverse(string FromClause, string EdgeName, bool TraverseOut, bool Nested)
        {
            string returnString = "traverse ";
            if (TraverseOut)
                returnString += "out(\"" + EdgeName + "\")";
            else
                returnString += "in(\"" + EdgeName + "\")";

            returnString += " from ";
            // Nested wraps FromClause in parentheses so that a whole query can serve as the
            // starting set.
            if (Nested)
                returnString += "(";
            returnString += FromClause;
            if (Nested)
                returnString += ")";

            return returnString;
        }

        internal static string Traverse(string FromClause, List<string> Names, bool TraverseOut, bool Nested)
        {
            string returnString = "traverse ";
            
            if (TraverseOut)
                returnString += EncapsulateOut(Names);
            else
                returnString += EncapsulateIn(Names);

            returnString += " from ";
            if (Nested)
                returnString += "(";
            returnString += FromClause;
            if (Nested)
                returnString += ")";

            return returnString;
        }

        /// <summary>
        /// Adds the edge records to the traversal, so the result holds both vertices and edges;
        /// Calculation.ByModel relies on this to read alias and link data off the edges. With null
        /// or empty EdgeNames it produces the same text as the list overload of Traverse.
        /// </summary>
        internal static string TraverseE(string FromClause, List<string> Names, List<string> EdgeNames, bool TraverseOut, bool Nested)
        {
            string returnString = "traverse ";

            if (TraverseOut)
                returnString += EncapsulateOut(Names);
            else
                returnString += EncapsulateIn(Names);

            if(EdgeNames != null && EdgeNames.Count > 0)
            {
                returnString += ",";
                if (TraverseOut)
                    returnString += EncapsulateOutE(EdgeNames);
                else
                    returnString += EncapsulateInE(EdgeNames);
            }
            
            returnString += " from ";
            if (Nested)
                returnString += "(";
            returnString += FromClause;
            if (Nested)
                returnString += ")";

            return returnString;
        }

        /// <summary>
        /// Bouwen select
        /// </summary>
        /// <param name="FromClause">From-clausule (String)</param>
        /// <param name="WhereClause">Where-clausule (String)</param>
        /// <param name="Nested">Nested?</param>
        /// <returns>Query (String)</returns>
        internal static string Select(string FromClause, string WhereClause, bool Nested)
        {
            if (Nested)
            {
                return "Select from (" + FromClause + ") where " + WhereClause;
            }
            else
            {
                return "Select from " + FromClause + " where " + WhereClause;
            }
        }

        internal static string SelectDistinct(string FromClause, string WhereClause, bool Nested)
        {
            if (Nested)
            {
                return "Select expand(distinct(@rid)) from (" + FromClause + ") where " + WhereClause;
            }
            else
            {
                return "Select expand(distinct(@rid)) from " + FromClause + " where " + WhereClause;
            }
        }

        /// <summary>
        /// Vraag alle vertices op gerelateerd aan een from - vertex.
        /// Let op de volgorde van argumenten
        /// </summary>
        /// <param name="EdgeClassName">Naam edge</param>
        /// <param name="VertexClassName">Naam gewenste vertex</param>
        /// <param name="From">RID gegeven vertex</param>
        /// <returns>Query (string)</returns>
        internal static string SelectVerticesOnOut(string EdgeClassName, string VertexClassName, ORID From)
        {
            // The inner query collects the out vertex of every EdgeClassName edge whose in vertex
            // is From; the outer query keeps only those of class VertexClassName.
            string queryText = "Select out from " + EdgeClassName + " where in = " + From;
            queryText = "select from " + VertexClassName + " where @rid in (" + queryText + ")";

            return queryText;
        }

        /// <summary>
        /// Vraag meerdere GUIDs uit de database op, los van een Xml
        /// </summary>
        /// <param name="EdgeClassName">Naam edge</param>
        /// <param name="From">RID gegeven vertex</param>
        /// <returns></returns>
        internal static String SelectVerticesOnIn(string EdgeClassName, ORID From)
        {
            // Returns the in vertex of every EdgeClassName edge that leaves From, expanded to full
            // records.
            string queryText = "SELECT EXPAND(in) FROM " + EdgeClassName + " WHERE out = " + From;
            return queryText;
        }



    }
}
