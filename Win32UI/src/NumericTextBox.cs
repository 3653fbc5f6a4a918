using System;
using System.Windows.Forms;

namespace Win32UI
{
    /// <summary>
    /// Text box that filters typed keys to digits, backspace and, when AllowSpace is set, a space.
    /// Pasted text is not filtered.
    /// </summary>
    public class NumericTextBox : System.Windows.Forms.TextBox
    {
        /// <summary>
        /// Off by default, so spaces are rejected unless AllowSpace is set.
        /// </summary>
        private bool allowSpace = false;
        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            base.OnKeyPress(e);

            // Allow only number and control characters.
            // Note: The e.KeyChar property returns the Unicode value of the key pressed.

            if (Char.IsDigit(e.KeyChar))
            {
                // Digits are OK
            }
            else
                // If the key character is a backspace, OK
                if (e.KeyChar == 8)
                {
                    // Backspace key is OK
                }
            else if (allowSpace && e.KeyChar == ' ')
            {
                    // Space key is OK if allowed
            }
            else
            {
                // Consume this invalid key.
                e.Handled = true;
            }
        }
        public int IntValue
        {
            // Throws on empty text or a value out of int range; the key filter does not ensure a
            // parsable value, for example when spaces are allowed.
            get { return int.Parse(this.Text); }
        }
        public decimal DecimalValue
        {
            // Parses with the current culture and throws on empty or unparsable text.
            get { return decimal.Parse(this.Text); }
        }

        public bool AllowSpace
        {
            get { return allowSpace; }
            set { allowSpace = value; }
        }
    }
}
