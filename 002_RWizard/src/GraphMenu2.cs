/*
 * Shows a borderless pop-up grid of clickable chart images built from a menu description, and
 * turns the chosen chart's function definition into an application function that is handed to the
 * main form. The constructor creates one PictureBox per entry, wraps the rows by a column count
 * and sizes the form to fit the grid. The shared click handler reads the definition back from the
 * clicked box's Tag and copies its fields, pre-commands, arguments, viewers, value sets and nested
 * call arguments before closing the menu.
 */
using RWABuilder.Core.MenuComponents;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace RWizard
{
    public class GraphMenu2 : Form
    {
        RWizardMainForm MainForm;
        private System.ComponentModel.IContainer components = null;

        public GraphMenu2(RWizardMainForm MF, GraphicMenu GM)
        {
            InitializeComponent();
            MainForm = MF;
            // x and y track where the next image goes, max records the right edge of the widest
            // row, and ih keeps the image height so the last row can be counted in the form
            // height.
            int x = 5; int y = 5; int max = 0; int ih = 0;
            int c = 0;
            foreach (GraphicEntry en in GM.MenuComponents)
            {
                c++;
                // The counter is checked after it is incremented, and a new row starts with x
                // reset to the left margin and y moved down one image height.
                if (c > GM.MinimumNumberOfColumns)
                {
                    c = 1;
                    x = 5;
                    y += GM.ImageHeight;
                }
                PictureBox n = new PictureBox();
                n.Size = new Size(GM.ImageWidth, GM.ImageHeight);
                n.Click += PB_Click;
                GraphicEntry en2 = (GraphicEntry)en;
                // The image file is read from a Graphs folder under the application start-up path,
                // and new Bitmap throws if the file cannot be opened, which stops construction.
                // The box shows a copy: Mono's PictureBox does not paint a file-backed image, and the
                // file is not kept locked.
                using (Bitmap file = new Bitmap(Application.StartupPath + "/Graphs/" + en2.ImagePath))
                    n.Image = new Bitmap(file);
                n.SizeMode = PictureBoxSizeMode.StretchImage;
                // The Tag carries the entry's Function so that the single click handler can tell
                // which chart was chosen.
                n.Tag = en2.Function;
                // Setting Parent adds the box to this form's controls, so it is shown and disposed
                // with the form.
                n.Parent = this;
                n.Location = new Point(x, y);
                x += GM.ImageWidth;
                if (x > max)
                    max = x;
                ih = GM.ImageHeight;
            }
            // For example, with an image width of 100 and three images in a row, max is 5 + 300 =
            // 305 and the width becomes 315, leaving a margin on both sides.
            this.Size = new Size(max + 10, y + ih + 10);
        }

        private void PB_Click(Object sender, EventArgs e)
        {
            PictureBox pb = (PictureBox)sender;
            Function Func = (Function)pb.Tag;
            RWizardApplicationsFunction function = new RWizardApplicationsFunction();
            function.Name = Func.Name;
            function.DataHeader = Func.DataHeader;
            function.HasData = Func.HasData;
            function.ExampleData = Func.ExampleData;
            function.StartColumn = Func.StartColumn;
            function.EndColumn = Func.EndColumn;
            function.PDF = Func.PDFName;
            // The page number is appended after a '$' only when it is not 1, so a page 4 reference
            // gives "name$4" and page 1 leaves the bare file name.
            if (Func.PDFPageNumber != 1)
                function.PDF += "$" + Func.PDFPageNumber;
            // Splitting on both CR and LF turns each CRLF into an empty piece, and the blank check
            // skips those pieces.
            foreach (string s in Func.PreCommand.Split('\n', '\r'))
            {
                string p = s.Trim('\n', '\r', ' ');
                if (string.IsNullOrWhiteSpace(p))
                    continue;
                function.PreCommands.Add(p.Trim());
            }
            foreach (string op in Func.PreProgramOnce)
                function.ExecuteCommandOnce.Add(op);
            // One argument can be added to several name lists at once, and every argument also
            // yields exactly one generic argument entry.
            foreach (Function.Argument arg in Func.RegularArgumentList)
            {
                if (arg.IsDataArgument)
                    function.DataArguments.Add(arg.Name);
                if (arg.IsRequired)
                    function.RequiredArguments.Add(arg.Name);
                if (arg.IsReadOnly)
                    function.ReadOnlyArguments.Add(arg.Name);
                if (!string.IsNullOrWhiteSpace(arg.Value))
                {
                    KeyValuePair<string, string> kp = new KeyValuePair<string, string>(arg.Name, arg.Value);
                    function.ArgumentsToSet.Add(kp);
                }
                RWizardApplicationGenericArgument fa = new RWizardApplicationGenericArgument();
                fa.Name = arg.Name;
                fa.SecondValueField = arg.DependsFrom;
                fa.RemoveQutos = arg.RemoveQuotationMarks;
                // A ValueList viewer is stored as "ValueSet" and also carries its possible values
                // with the multiselect flag. An unhandled viewer type shows a warning, but the
                // argument is still added with no viewer set.
                switch (arg.Viewer)
                {
                    case Function.Argument.ViewerType.None:
                        fa.Viewer = "";
                        break;
                    case Function.Argument.ViewerType.TaxTree:
                        fa.Viewer = "TaxTree";
                        break;
                    case Function.Argument.ViewerType.Map:
                        fa.Viewer = "Map";
                        break;
                    case Function.Argument.ViewerType.DataColumnsViewer:
                        fa.Viewer = "DataColumnsViewer";
                        break;
                    case Function.Argument.ViewerType.DataValuesViewer:
                        fa.Viewer = "DataValuesViewer";
                        break;
                    case Function.Argument.ViewerType.ValueList:
                        fa.Viewer = "ValueSet";
                        ArrayList allValues = new ArrayList();
                        foreach (string psv in arg.ValueSet)
                            allValues.Add(psv);
                        ArgumentPossibleValues set = new ArgumentPossibleValues(arg.AllowMultiselect, allValues);
                        fa.PosibleValues = set;
                        break;
                    case Function.Argument.ViewerType.ColorPicker:
                        fa.Viewer = "ColorPicker";
                        break;
                    case Function.Argument.ViewerType.FontPicker:
                        fa.Viewer = "FontPicker";
                        break;
                    default:
                        MessageBox.Show("Warning: " + arg.Viewer + " not yet implemented.");
                        break;
                }
                fa.AllowMultiSelect = arg.AllowMultiselect;
                function.Arguments.Add(fa);
            }
            foreach (Function.BaseArgument fca in Func.FunctionCallsArgumentList)
            {
                // The cast requires every entry in the call list to be a CallArgument, and any
                // other type throws InvalidCastException.
                Function.CallArgument cal = (Function.CallArgument)fca;
                RWizardApplicationsFunctionFunctionArgument fa = new RWizardApplicationsFunctionFunctionArgument();
                RWizardApplicationsFunction f = new RWizardApplicationsFunction();
                f.Name = cal.FunctionName;
                f.Variant = cal.Variant;

                // Nested calls record only read-only names and non-blank preset values.
                foreach (Function.CallArgument.Arg arg in cal.ArgumentList)
                {
                    if (arg.IsReadOnly)
                        f.ReadOnlyArguments.Add(arg.Name);
                    if (!string.IsNullOrWhiteSpace(arg.Value))
                    {
                        KeyValuePair<string, string> kp = new KeyValuePair<string, string>(arg.Name, arg.Value);
                        f.ArgumentsToSet.Add(kp);
                    }
                }
                fa.Name = fca.Name;
                fa.Function = f;
                function.FunctionArguments.Add(fa);
            }
            // The menu closes only after the main form has received the function.
            MainForm.EnterInAppFunction(function, "CompleteName");
            this.Close();
        }

        private void GraphMenu2_MouseLeave(object sender, EventArgs e)
        {
            // The form also gets MouseLeave when the pointer moves onto one of its pictures.
            if (!this.ClientRectangle.Contains(this.PointToClient(Cursor.Position)))
                this.Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// A manual start position lets the caller place the pop-up, and the form has no border.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(284, 261);
            this.FormBorderStyle = FormBorderStyle.None;
            this.Name = "GraphMenu2";
            this.StartPosition = FormStartPosition.Manual;
            this.Text = "GraphMenu2";
            this.MouseLeave += new EventHandler(this.GraphMenu2_MouseLeave);
            this.ResumeLayout(false);
        }
    }
}
