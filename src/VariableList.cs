using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace DorbeDex
{
    class VariableList
    {
        public List<Variable> list = new List<Variable>();

        static readonly Regex _token = new Regex(@"@[\p{L}\d_]+");

        /// <summary>
        /// Returns the variable of exactly that name, or null.
        /// </summary>
        public Variable Get(string name)
        {
            return list.Find(a => a.name.Equals(name));
        }

        /// <summary>
        /// Adds the variable, or puts a new Variable in the old one's place. The old object is
        /// never changed, because another list may hold the same reference.
        /// </summary>
        public void Set(string name, string value)
        {
            int index = list.FindIndex(a => a.name.Equals(name));

            if (index < 0)
                list.Add(new Variable(name, value));
            else
                list[index] = new Variable(name, value);
        }

        /// <summary>
        /// Replaces each whole @name token that names a defined variable with its value; other
        /// tokens stay as written.
        /// </summary>
        public string Interpolate(string text)
        {
            return _token.Replace(text, m =>
            {
                Variable v = Get(m.Value);
                return v == null ? m.Value : v.value;
            });
        }
    }
}
