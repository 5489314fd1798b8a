/*
 * Selects an item in a web dropdown by value ('V') or display text ('T'); the two-argument
 * overload selects by value.
 */
using System;
using System.Web.UI.WebControls;

namespace JALMENIA.ApplicationStandard.Util.Web.Controls
{
	public class DropDownList
	{
		public void SelectItem(ref System.Web.UI.WebControls.DropDownList d, string item, char type)
		{
			switch(type)
			{
				// When nothing matches, IndexOf(null) gives -1, which clears the selection.
				case 'V':  d.SelectedIndex = d.Items.IndexOf(d.Items.FindByValue(item)); break;
				case 'T':  d.SelectedIndex = d.Items.IndexOf(d.Items.FindByText(item)); break;
				default: throw new Exception("Type incorrect!");
			}
		}

		public void SelectItem(ref System.Web.UI.WebControls.DropDownList d, string item)
		{
			SelectItem(ref d, item, 'V');
		}
	}
}
