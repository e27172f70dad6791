/*
 * Lets a property grid edit a path property through a modal file dialog. EditValue finds the first
 * FilePathAttribute on the edited property. If that attribute asks for saving, a save dialog is
 * shown; otherwise an open dialog is shown, using the attribute's title and filter when one
 * exists. The chosen file name is returned, and for read-only properties marked OverrideReadOnly
 * it is also written straight to the instance.
 */
using System;
using System.Drawing.Design;
using System.Windows.Forms;

namespace LFilePath
{
	///<summary>
	/// Editing class for filenames and paths
	///</summary>
	public class PropEditorFilePath : UITypeEditor
	{
		public PropEditorFilePath()
		{
		}


		/// <summary>
		/// Modal makes the grid offer a button that opens EditValue's dialog.
		/// </summary>
		public override UITypeEditorEditStyle GetEditStyle( System.ComponentModel.ITypeDescriptorContext context)
		{
			return UITypeEditorEditStyle.Modal;
		}

		public override object EditValue(System.ComponentModel.ITypeDescriptorContext context, IServiceProvider provider, 
			object value)
		{
			// Without a context, instance or provider, the incoming value is returned unchanged.
			if (context != null && context.Instance != null && provider!=null)
			{
				FilePathAttribute filePath = null;
				if (context.PropertyDescriptor.Attributes!=null)
				{
					// Only the first FilePathAttribute found is used.
					foreach (Attribute a in context.PropertyDescriptor.Attributes)
					{
						filePath = a as FilePathAttribute;
						if (filePath != null)
							break;
					}
				}
				
				// A property without FilePathAttribute falls through to the open dialog with
				// default title and filter.
				if (filePath != null && filePath.SaveFile)
				{
					SaveFileDialog saveDialog = new SaveFileDialog();
					if (value != null)
					{
						saveDialog.FileName = value.ToString();
					}
					saveDialog.Title = filePath.Title;
					saveDialog.Filter = filePath.Pattern;
					if (saveDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
					{
						value = saveDialog.FileName;

						// Forces read-only properties to be updated.
						// Requires attribute [OverrideReadOnly]
						if (context.PropertyDescriptor.IsReadOnly && 
							context.PropertyDescriptor.Attributes.Contains(new OverrideReadOnlyAttribute())) 
						{
							// Contains matches a fresh instance because attribute equality
							// compares type and fields, and this attribute has none.
							context.PropertyDescriptor.SetValue(context.Instance, saveDialog.FileName);
						}
					}
				}
				else
				{
					OpenFileDialog openDialog = new OpenFileDialog();
				
					if (value != null)
					{
						openDialog.FileName = value.ToString();
					}
					if (filePath !=null)
					{
						openDialog.Title = filePath.Title;
						openDialog.Filter = filePath.Pattern;
					}	
				
					if (openDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
					{
						value = openDialog.FileName;
						// Forces read-only properties to be updated.
						// Requires attribute [OverrideReadOnly]
						if (context.PropertyDescriptor.IsReadOnly && 
							context.PropertyDescriptor.Attributes.Contains(new OverrideReadOnlyAttribute())) 
						{
							context.PropertyDescriptor.SetValue(context.Instance, openDialog.FileName);
						}
					}
				}
			
			}
			// Holds the chosen name, or the incoming value when the dialog was cancelled or never
			// shown.
			return value;
		}
	}
}
