using System;

namespace DynamoBIMCookbook
{
    public class RevitCADParameter
    {
        private Guid _shared;                   // Shared Parameter Guid
        private string _orid;                    // OrientDB RecordID
        private string _nodeClass;              // Node class, used to link parameters
        private string _name;                   // Name of the Paraemter
        private string _value;                  // Assigned, may be a value or a graphID

        /// <summary>
        /// Keys the parameter dictionary; Guid.ToString gives the lowercase hyphenated form
        /// regardless of how the record stored it.
        /// </summary>
        public string SharedGuid { get { return _shared.ToString(); } }

        public string ORID { get { return _orid; } }

        public string NodeClass { get { return _nodeClass; } }

        public string Name { get { return _name; } }

        public string Value { get { return _value; } }
 
        internal RevitCADParameter(Orient.Client.ODocument paramRaw)
        {
           // Guid.Parse throws on a missing or malformed SharedGuid, so one bad record fails the
           // whole recipe lookup.
           _shared = Guid.Parse(paramRaw[PropertyNames.SharedGuid].ToString());
           _orid = paramRaw[PropertyNames.ORID].ToString();
            _nodeClass = paramRaw[PropertyNames.Class].ToString();
            _name = paramRaw[PropertyNames.Name].ToString();
        }

        /// <summary>
        /// Value starts null and is never read from the record; only this call fills it.
        /// </summary>
        public void SetValue(string value)
        {
            _value = value;
        }
    }

}
