/*
 * Tests drive a Spy subclass through its own controls: a shown list box is handed over by its
 * window handle, then an expression is typed and the spy button clicked. Valid expressions must
 * open a window whose grid shows the named value, while invalid ones must set the error text and
 * open no window.
 */
using System.ComponentModel;
using System.Windows.Forms;
using Xunit;

namespace MngSpy.Tests
{
	public class SpyTests
	{
		/// <summary>
		/// Exposes the Spy's inner fields so tests can type, click and read errors directly.
		/// </summary>
		class OpenSpy : Spy
		{
			public TextBox Expression { get { return m_NewText; } }
			public Button SpyOnThis { get { return m_AttachTo; } }
			public Button ViewEvents { get { return (Button)m_ViewEvents; } }
			public PropertyGrid Grid { get { return (PropertyGrid)m_grid; } }
			public Form Viewer { get { return viewer; } }
			public ErrorProvider Error { get { return err; } }
		}

		static ListBox ShowList()
		{
			ListBox list = new ListBox();
			list.Name = "sample";
			list.Items.AddRange(new object[]{"a", "b", "c"});
			Ui.Show(list);
			return list;
		}

		/// <summary>
		/// The object that the grid shows; Mono's grid hands back the object the Wrapper describes.
		/// </summary>
		static object Shown(PropertyGrid grid)
		{
			ICustomTypeDescriptor wrapper = grid.SelectedObject as ICustomTypeDescriptor;
			return wrapper == null ? grid.SelectedObject : wrapper.GetPropertyOwner(null);
		}

		/// <summary>
		/// Assumes the spy button's window is the last open form and its grid is that form's last
		/// control.
		/// </summary>
		static object NewestSpied()
		{
			Form newest = Application.OpenForms[Application.OpenForms.Count - 1];
			return Shown((PropertyGrid)newest.Controls[newest.Controls.Count - 1]);
		}

		static object SpyOn(OpenSpy spy, string expression)
		{
			spy.Expression.Text = expression;
			spy.SpyOnThis.PerformClick();
			return NewestSpied();
		}

		[Fact]
		public void SetControl_shows_the_control_and_spies_on_its_properties_and_events()
		{
			Ui.Run(() =>
			{
				ListBox list = ShowList();
				OpenSpy spy = new OpenSpy();
				spy.SetControl(list.Handle.ToInt32());
				Assert.Same(list, Shown(spy.Grid));

				Assert.Equal("sample", SpyOn(spy, "Name"));
				// Surrounding spaces are tolerated, and Items(2) picks the third item, c.
				Assert.Equal("c", SpyOn(spy, " Items(2) "));

				spy.ViewEvents.PerformClick();
				Assert.True(spy.Viewer.Visible);
			});
		}

		[Fact]
		public void Spy_on_this_object_marks_an_invalid_expression()
		{
			Ui.Run(() =>
			{
				OpenSpy spy = new OpenSpy();
				spy.SetControl(ShowList().Handle.ToInt32());
				int windows = Application.OpenForms.Count;

				// Each expression must be rejected, and the form count taken before the loop must
				// stay unchanged.
				foreach (string expression in new string[]{"", "NoSuch", "Items(2", "Tag"})
				{
					// Clears the previous case's error so each assertion reflects only the current
					// click.
					if (spy.Error != null)
						spy.Error.SetError(spy.Expression, "");
					spy.Expression.Text = expression;
					spy.SpyOnThis.PerformClick();
					Assert.Equal("Invalid expression", spy.Error.GetError(spy.Expression));
					Assert.Equal(windows, Application.OpenForms.Count);
				}
			});
		}
	}
}
