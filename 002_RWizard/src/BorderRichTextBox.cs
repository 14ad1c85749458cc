using System.Windows.Forms;

namespace RWizard
{
    /// <summary>
    /// Host of one script editor box (richTextBox1, filling it); the border is drawn by this control.
    /// </summary>
    public class BorderRichTextBox : UserControl
    {
        public SyntaxRichTextBox richTextBox1;

        public BorderRichTextBox()
        {
            this.richTextBox1 = new SyntaxRichTextBox();
            this.SuspendLayout();
            this.richTextBox1.BorderStyle = BorderStyle.None;
            this.richTextBox1.Dock = DockStyle.Fill;
            this.richTextBox1.Name = "richTextBox1";
            this.Controls.Add(this.richTextBox1);
            this.Name = "BorderRichTextBox";
            this.ResumeLayout(false);
        }
    }
}
