// Stand-in for mXparser (org.mariuszgromada.math.mxparser), which no registry here serves. It
// holds the members the library calls: arguments with values, and a function whose expression is
// evaluated with those values by the served package Flee. Like mXparser it answers NaN where the
// expression cannot be evaluated.
using System;
using System.Collections.Generic;
using Flee.PublicTypes;

namespace org.mariuszgromada.math.mxparser
{
    /// <summary>
    /// A named value that an expression refers to.
    /// </summary>
    public class Argument
    {
        readonly string _name;
        double _value;

        public Argument(string argumentName, double argumentValue)
        {
            _name = argumentName;
            _value = argumentValue;
        }

        public string getArgumentName() { return _name; }

        public double getArgumentValue() { return _value; }

        public void setArgumentValue(double argumentValue) { _value = argumentValue; }
    }

    /// <summary>
    /// A named expression over its arguments.
    /// </summary>
    public class Function
    {
        readonly string _expression;
        readonly List<Argument> _arguments = new List<Argument>();

        public Function(string functionName, string functionExpressionString, params Argument[] arguments)
        {
            _expression = functionExpressionString;
            _arguments.AddRange(arguments);
        }

        public void defineArgument(string argumentName, double argumentValue)
        {
            _arguments.Add(new Argument(argumentName, argumentValue));
        }

        /// <summary>
        /// The argument of that name, or null.
        /// </summary>
        public Argument getArgument(string argumentName)
        {
            return _arguments.Find(a => a.getArgumentName() == argumentName);
        }

        /// <summary>
        /// Evaluates the expression with the arguments' current values; NaN when it cannot.
        /// </summary>
        public double calculate()
        {
            try
            {
                var context = new ExpressionContext();
                context.Options.IntegersAsDoubles = true;
                context.Imports.AddType(typeof(Math));
                foreach (var argument in _arguments)
                    context.Variables[argument.getArgumentName()] = argument.getArgumentValue();
                return context.CompileGeneric<double>(_expression).Evaluate();
            }
            catch (Exception)
            {
                return double.NaN;
            }
        }
    }
}
