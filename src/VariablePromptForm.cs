using System.Windows.Forms;

namespace DorbeDex
{
    /// <summary>
    /// Asks the user for the value of a script variable ($PROMPT @name). OK keeps the value;
    /// Cancel answers DialogResult.Abort, which halts the script.
    /// </summary>
    partial class VariablePromptForm : Form
    {
        string _name;

        public VariablePromptForm(string name)
        {
            InitializeComponent();

            _name = name;
            labelName.Text = name + " =";
        }

        public Variable getVariable()
        {
            return new Variable(_name, textValue.Text);
        }
    }
}
