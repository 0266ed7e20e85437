using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using StandIn;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Print1.Tests
{
    /* Print1's window against the stand-in printer, which the tests start on the port that stubs/stand-in.sh sets. */
    static class Harness
    {
        public static readonly StandInPrinter Printer;
        static readonly StringWriter output = new StringWriter();

        static Harness()
        {
            Printer = new StandInPrinter(int.Parse(Environment.GetEnvironmentVariable("PRINT1_PRINTER_PORT")), Temp(),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "printer.txt"), TextWriter.Synchronized(output));
            Printer.Start();
        }

        /* what the stand-in printer has printed or performed so far */
        public static string Output
        {
            get { return output.ToString(); }
        }

        /* a new empty folder */
        public static string Temp()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /* the card file a:/path as a file on disk */
        public static string Card(string path)
        {
            return Path.Combine(Printer.Card, path.Substring(3));
        }

        /* opens the window as the program does: Load chooses the printer */
        public static Form1 Open()
        {
            Form1 form = new Form1();
            form.Show();
            return form;
        }

        public static T Get<T>(this Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true).Single();
        }

        public static string Text(this Form form, string name)
        {
            return form.Get<Control>(name).Text;
        }

        /* raises a control's event (Click, Enter, Leave, DoubleClick) through the window's own wiring */
        public static void Raise(this Form form, string name, string e = "Click")
        {
            Control control = form.Get<Control>(name);
            control.GetType().GetMethod("On" + e, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(EventArgs) }, null)
                .Invoke(control, new object[] { EventArgs.Empty });
        }

        /* answers the next dialogs in turn as a user would: types each path (quoted names for several) or picks
           the folder, and presses the dialog's button; a message box is just confirmed. Dispose stops it. */
        public static Timer Answer(params string[] paths)
        {
            int answered = 0;
            Timer timer = new Timer { Interval = 300 };
            timer.Tick += delegate
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !(f is Form1));
                if (dialog == null || !dialog.Visible)
                {
                    return;
                }
                FieldInfo owner = dialog.GetType().GetField("owner", BindingFlags.NonPublic | BindingFlags.Instance);
                FolderBrowserDialog folder = owner == null ? null : owner.GetValue(dialog) as FolderBrowserDialog;
                string path = answered < paths.Length ? paths[answered++] : null;
                if (folder != null)
                {
                    folder.SelectedPath = path;     /* the folder chosen in its tree */
                }
                else if (path != null)
                {
                    All(dialog).OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle != ComboBoxStyle.DropDownList).Text = path;
                }
                All(dialog).OfType<Button>().First(b => b.Text == "Open" || b.Text == "Save" || b.Text == "OK").PerformClick();
            };
            timer.Start();
            return timer;
        }

        static Control[] All(Control control)
        {
            return control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c))).ToArray();
        }
    }
}
