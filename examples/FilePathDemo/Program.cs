/*
 * Shows a PropertyGrid over a Settings object whose string properties use PropEditorFilePath, and
 * prints every property's value to the console after the window closes. Main registers
 * WritingProvider for Settings, so the property descriptors that the grid and the final loop get
 * come through WritingDescriptor. WritingDescriptor wraps each read-only property in
 * WritingProperty, whose SetValue calls the property's setter even when it is private, as with
 * LogFile.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms;
using LFilePath;

namespace FilePathDemo
{
	/// <summary>
	/// The object shown in the grid: one property for each way PropEditorFilePath picks a path.
	/// </summary>
	public class Settings
	{
		[Editor(typeof(PropEditorFilePath), typeof(UITypeEditor))]
		[FilePath(Title = "Open a data file", Pattern = "Text files (*.txt)|*.txt|All files (*.*)|*.*")]
		public string DataFile { get; set; }

		[Editor(typeof(PropEditorFilePath), typeof(UITypeEditor))]
		[FilePath(Title = "Save the report", Pattern = "Reports (*.csv)|*.csv", SaveFile = true)]
		public string ReportFile { get; set; }

		[Editor(typeof(PropEditorFilePath), typeof(UITypeEditor))]
		public string AnyFile { get; set; }

		[Editor(typeof(PropEditorFilePath), typeof(UITypeEditor))]
		[FilePath(Title = "Pick the log file", Pattern = "Logs (*.log)|*.log")]
		[OverrideReadOnly]
		public string LogFile { get; private set; }
	}

	/// <summary>
	/// Gives Settings a type descriptor whose read-only properties still write when asked, as an
	/// application's own descriptor does; the reflected one would ignore SetValue.
	/// </summary>
	class WritingProvider : TypeDescriptionProvider
	{
		/// <summary>
		/// The parent is the provider in place before this one is added, so base.GetTypeDescriptor
		/// yields the reflected descriptor that gets wrapped.
		/// </summary>
		public WritingProvider() : base(TypeDescriptor.GetProvider(typeof(Settings))) { }
		public override ICustomTypeDescriptor GetTypeDescriptor(Type objectType, object instance)
		{
			return new WritingDescriptor(base.GetTypeDescriptor(objectType, instance));
		}
	}

	class WritingDescriptor : CustomTypeDescriptor
	{
		public WritingDescriptor(ICustomTypeDescriptor parent) : base(parent) { }
		public override PropertyDescriptorCollection GetProperties()
		{
			// Sends the parameterless call through the filtered overload, so both return the
			// wrapped properties.
			return GetProperties(null);
		}
		public override PropertyDescriptorCollection GetProperties(Attribute[] attributes)
		{
			PropertyDescriptorCollection pdc = base.GetProperties(attributes);
			PropertyDescriptor[] props = new PropertyDescriptor[pdc.Count];
			for (int i = 0; i < pdc.Count; i++)
			{
				// Only read-only properties are wrapped. For example, LogFile has a private
				// setter, so reflection reports it read-only and it is wrapped, while DataFile
				// passes through unchanged.
				props[i] = pdc[i].IsReadOnly ? new WritingProperty(pdc[i]) : pdc[i];
			}
			return new PropertyDescriptorCollection(props);
		}
	}

	class WritingProperty : PropertyDescriptor
	{
		private readonly PropertyDescriptor _inner;
		public WritingProperty(PropertyDescriptor inner) : base(inner) { _inner = inner; }
		public override Type ComponentType { get { return _inner.ComponentType; } }
		/// <summary>
		/// Still reports read-only, as the reflected descriptor did; writing happens in SetValue
		/// anyway.
		/// </summary>
		public override bool IsReadOnly { get { return true; } }
		public override Type PropertyType { get { return _inner.PropertyType; } }
		public override bool CanResetValue(object component) { return false; }
		public override object GetValue(object component) { return _inner.GetValue(component); }
		public override void ResetValue(object component) { }
		public override bool ShouldSerializeValue(object component) { return false; }
		public override void SetValue(object component, object value)
		{
			// GetSetMethod(true) also returns non-public setters, so this needs the property to
			// have a setter of any access.
			ComponentType.GetProperty(Name).GetSetMethod(true).Invoke(component, new object[] { value });
			// Raises the value-changed event so its subscribers see the new value.
			OnValueChanged(component, EventArgs.Empty);
		}
	}

	static class Program
	{
		[STAThread]
		static void Main()
		{
			// Must run before SelectedObject is set, since the grid reads Settings' properties
			// through TypeDescriptor.
			TypeDescriptor.AddProvider(new WritingProvider(), typeof(Settings));
			Settings settings = new Settings();
			Form form = new Form();
			form.Text = "File path editor";
			form.Width = 500;
			form.Height = 400;
			PropertyGrid grid = new PropertyGrid();
			grid.Dock = DockStyle.Fill;
			grid.SelectedObject = settings;
			form.Controls.Add(grid);
			Application.Run(form);
			// Application.Run returns only when the form closes, so this prints the values as last
			// edited.
			foreach (PropertyDescriptor pd in TypeDescriptor.GetProperties(settings))
			{
				Console.WriteLine("{0}={1}", pd.Name, pd.GetValue(settings));
			}
		}
	}
}
