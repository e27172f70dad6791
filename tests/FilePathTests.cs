/*
 * Tests PropEditorFilePath.EditValue by answering a real file dialog from a WinForms timer. Edit
 * starts the timer and then calls EditValue, which shows the dialog modally on the test thread.
 * The timer's Tick runs inside that dialog's message loop. On each tick, Find searches the open
 * forms for the file-name box and the buttons, the title and filter are recorded, and the dialog
 * is either filled in and confirmed or cancelled. FilePathSample supplies the properties under
 * test, and WritingDescriptor and Context supply the descriptor and context that EditValue
 * receives.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.IO;
using System.Windows.Forms;
using LFilePath;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The sample has four kinds of property: Open has a title and filter, Save sets SaveFile,
    /// Plain has no attribute, and Locked has a private setter.
    /// </summary>
    public class FilePathSample
    {
        [FilePath(Title = "Open data", Pattern = "Text files|*.txt")]
        public string Open { get; set; }
        [FilePath(Title = "Save report", Pattern = "Reports|*.csv", SaveFile = true)]
        public string Save { get; set; }
        public string Plain { get; set; }
        /// <summary>
        /// Locked can only be written through Lock, so the editor's result reaches it only if the
        /// editor writes through the descriptor it was given.
        /// </summary>
        [OverrideReadOnly]
        public string Locked { get; private set; }
        public void Lock(string v) { Locked = v; }
    }

    /// <summary>A descriptor that writes a read-only property, as a caller's own descriptor does.</summary>
    class WritingDescriptor : PropertyDescriptor
    {
        /// <summary>
        /// The wrapped descriptor answers ComponentType, PropertyType and GetValue, so those behave
        /// as on the real Locked property.
        /// </summary>
        readonly PropertyDescriptor _inner;
        public WritingDescriptor(PropertyDescriptor inner) : base(inner) { _inner = inner; }
        public override Type ComponentType { get { return _inner.ComponentType; } }
        /// <summary>
        /// The descriptor reports read-only even though SetValue still writes, which lets the
        /// OverrideReadOnly path be observed.
        /// </summary>
        public override bool IsReadOnly { get { return true; } }
        public override Type PropertyType { get { return _inner.PropertyType; } }
        public override bool CanResetValue(object c) { return false; }
        public override object GetValue(object c) { return _inner.GetValue(c); }
        public override void ResetValue(object c) { }
        public override bool ShouldSerializeValue(object c) { return false; }
        /// <summary>
        /// The component is cast to FilePathSample, so this descriptor works only on that type, and
        /// any other component throws InvalidCastException.
        /// </summary>
        public override void SetValue(object c, object v) { ((FilePathSample)c).Lock((string)v); }
    }

    /// <summary>
    /// Only Instance and PropertyDescriptor carry data; Container and GetService return null, and
    /// OnComponentChanging always allows the change.
    /// </summary>
    class Context : ITypeDescriptorContext
    {
        public object Instance { get; set; }
        public PropertyDescriptor PropertyDescriptor { get; set; }
        public IContainer Container { get { return null; } }
        public void OnComponentChanged() { }
        public bool OnComponentChanging() { return true; }
        public object GetService(Type t) { return null; }
    }

    public class FilePathTests
    {
        /// <summary>
        /// Runs the editor on a property of a sample. When the dialog
        /// opens, its title and filter are recorded, then it is answered with the path (OK) or
        /// cancelled (null path).
        /// </summary>
        static object Edit(FilePathSample obj, PropertyDescriptor pd, object value, string answer, out string title, out string filter)
        {
            // The tick delegate captures t and f, and they are read only after EditValue returns,
            // once the modal dialog has closed on this thread.
            string t = null, f = null;
            using (Timer timer = new Timer())
            {
                // The timer polls every 200 ms, and its ticks arrive while EditValue is still
                // blocked showing the dialog.
                timer.Interval = 200;
                timer.Tick += delegate
                {
                    // The dialog is not referenced directly, so every open form is searched, and a
                    // form without both a name box and an OK button is skipped.
                    foreach (Form form in Application.OpenForms)
                    {
                        ComboBox name = null, types = null;
                        Button ok = null, cancel = null;
                        Find(form, ref name, ref types, ref ok, ref cancel);
                        if (name == null || ok == null)
                            continue;
                        // The timer is stopped before clicking, so a later tick cannot try to
                        // answer the dialog a second time while it is closing.
                        timer.Stop();
                        t = form.Text;
                        f = types.Text;
                        // The name box must be prefilled with the incoming value, and an empty box
                        // counts as null, so a null value expects an empty field.
                        Assert.Equal(value, name.Text == string.Empty ? null : name.Text);
                        if (answer == null)
                        {
                            cancel.PerformClick();
                        }
                        else
                        {
                            name.Text = answer;
                            ok.PerformClick();
                        }
                        // Only the first matching form is answered on a tick.
                        return;
                    }
                };
                timer.Start();
                Context ctx = new Context { Instance = obj, PropertyDescriptor = pd };
                // The empty ServiceContainer still counts as a provider; with a null provider
                // EditValue returns the value unchanged, as the cancel test shows.
                object r = new PropEditorFilePath().EditValue(ctx, new ServiceContainer(), value);
                title = t;
                filter = f;
                return r;
            }
        }

        /// <summary>
        /// Find walks the control tree recursively and matches only controls of exactly type
        /// ComboBox, not subclasses. A DropDownList combo is taken as the file-type list, and the
        /// first other combo becomes the name box. Buttons are matched by the captions Open, Save
        /// and Cancel. A later match replaces an earlier one for types, ok and cancel, but name
        /// keeps the first combo found.
        /// </summary>
        static void Find(Control c, ref ComboBox name, ref ComboBox types, ref Button ok, ref Button cancel)
        {
            foreach (Control x in c.Controls)
            {
                ComboBox cb = x as ComboBox;
                if (cb != null && cb.GetType() == typeof(ComboBox))
                {
                    if (cb.DropDownStyle == ComboBoxStyle.DropDownList) types = cb; else if (name == null) name = cb;
                }
                Button b = x as Button;
                if (b != null && (b.Text == "Open" || b.Text == "Save")) ok = b;
                if (b != null && b.Text == "Cancel") cancel = b;
                Find(x, ref name, ref types, ref ok, ref cancel);
            }
        }

        static PropertyDescriptor Prop(string name)
        {
            return TypeDescriptor.GetProperties(typeof(FilePathSample))[name];
        }

        static string TempFile(string ext)
        {
            // A GUID keeps each path unique, and the file gets content so it exists before the
            // dialog is given its path.
            string p = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ext);
            File.WriteAllText(p, "x");
            return p;
        }

        [Fact]
        public void OpenDialogUsesTheAttributeAndReturnsTheChosenPath()
        {
            string chosen = TempFile(".txt");
            string title, filter;
            // Edit itself checks that /old/a.txt appears prefilled in the name box.
            object r = Edit(new FilePathSample(), Prop("Open"), "/old/a.txt", chosen, out title, out filter);
            Assert.Equal(chosen, r);
            Assert.Equal("Open data", title);
            // The type list shows only the description part of the pattern, the text before the
            // bar.
            Assert.Equal("Text files", filter);
        }

        [Fact]
        public void SaveFileShowsASaveDialog()
        {
            // No file is created here, so the save dialog is given a path that does not exist yet.
            string chosen = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".csv");
            string title, filter;
            object r = Edit(new FilePathSample(), Prop("Save"), null, chosen, out title, out filter);
            Assert.Equal(chosen, r);
            Assert.Equal("Save report", title);
            Assert.Equal("Reports", filter);
        }

        [Fact]
        public void WithoutAttributeAnOpenDialogHasDefaultTitleAndFilter()
        {
            string chosen = TempFile(".dat");
            string title, filter;
            object r = Edit(new FilePathSample(), Prop("Plain"), null, chosen, out title, out filter);
            Assert.Equal(chosen, r);
            // With no attribute, the dialog opens with the title Open and an empty type list.
            Assert.Equal("Open", title);
            Assert.Equal(string.Empty, filter);
        }

        [Fact]
        public void CancelOrMissingContextLeavesTheValue()
        {
            string title, filter;
            // Cancelling returns the incoming value.
            Assert.Equal("/old/a.txt", Edit(new FilePathSample(), Prop("Open"), "/old/a.txt", null, out title, out filter));
            Assert.Equal("Open data", title);
            PropEditorFilePath ed = new PropEditorFilePath();
            // No timer is running for these three calls, so each must return its value without
            // showing a dialog: one has a null context, one has no Instance, and one has a null
            // provider.
            Assert.Equal("v", ed.EditValue(null, new ServiceContainer(), "v"));
            Assert.Equal("v", ed.EditValue(new Context { PropertyDescriptor = Prop("Open") }, new ServiceContainer(), "v"));
            Assert.Equal("v", ed.EditValue(new Context { Instance = new FilePathSample(), PropertyDescriptor = Prop("Open") }, null, "v"));
        }

        [Fact]
        public void OverrideReadOnlyWritesThroughTheDescriptor()
        {
            string chosen = TempFile(".txt");
            FilePathSample obj = new FilePathSample();
            string title, filter;
            // The Locked descriptor is wrapped in a WritingDescriptor, and obj.Locked then shows
            // that the chosen path was written through it.
            object r = Edit(obj, new WritingDescriptor(Prop("Locked")), null, chosen, out title, out filter);
            Assert.Equal(chosen, r);
            Assert.Equal(chosen, obj.Locked);
        }
    }
}
