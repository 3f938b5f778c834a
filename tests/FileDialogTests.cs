using System;
using System.IO;
using Xunit;
using Forms = System.Windows.Forms;

// The game's file dialogs (Windows Forms, from Mono). They need a display: run the tests under 'xvfb-run -a'.
// A timer on the dialog's own message loop plays the user: it types a file name into the open dialog and accepts it.
public class FileDialogTests
{
	static string mShown;

	static internal Forms.Timer Answer (string name)
	{
		Assert.False(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")), "The file dialog needs a display: run under xvfb-run -a");
		var timer = new Forms.Timer();
		timer.Interval = 200;
		timer.Tick += delegate
		{
			if (Forms.Application.OpenForms.Count == 0) return;
			timer.Stop();
			Forms.Form form = Forms.Application.OpenForms[0];

			foreach (Forms.Control c in form.Controls)
			{
				// The editable box holds the file name; the drop-down list is the file type.
				var box = c as Forms.ComboBox;
				if (box != null && box.DropDownStyle != Forms.ComboBoxStyle.DropDownList) { mShown = box.Text; box.Text = name; }
			}
			((Forms.Button)form.AcceptButton).PerformClick();
		};
		timer.Start();
		return timer;
	}

	static string MakeDir ()
	{
		string dir = Path.Combine(Path.GetTempPath(), "FileDialogTests" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		return dir;
	}

	[Fact]
	public void OpenReturnsTheChosenFile ()
	{
		string dir = MakeDir();
		File.WriteAllText(Path.Combine(dir, "preview.txt"), "");
		File.WriteAllText(Path.Combine(dir, "other.txt"), "");
		using (Answer("other.txt")) Assert.Equal(Path.Combine(dir, "other.txt"), FileDialog.ShowOpen(dir, "preview", "txt"));
		Assert.Equal("preview.txt", mShown);
		Directory.Delete(dir, true);
	}

	[Fact]
	public void SaveOpensInTheFolderRememberedForItsType ()
	{
		string dir = MakeDir(), other = MakeDir();
		UnityEngine.PlayerPrefs.SetString("Ship path", other);
		UnityEngine.PlayerPrefs.SetString("png path", dir);
		using (Answer("shot.png")) Assert.Equal(Path.Combine(dir, "shot.png"), FileDialog.ShowSave("render", "png"));
		Assert.Equal("render.png", mShown);
		Assert.Equal(dir, UnityEngine.PlayerPrefs.GetString("png path"));
		Directory.Delete(dir, true);
		Directory.Delete(other, true);
	}
}
