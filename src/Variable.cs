namespace DorbeDex
{
    /// <summary>
    /// A script variable; the name keeps its leading '@', as in "@count".
    /// </summary>
    class Variable
    {
        public string name;

        public string value;

        public Variable(string _name, string _value)
        {
            name = _name;
            value = _value;
        }
    }
}
