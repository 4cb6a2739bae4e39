/*
 * Installs an embedded Lua plugin file into a Roblox Studio plugin folder, either silently from
 * the command line or through a small dialog. Main picks the mode and folder, and both paths end
 * in PluginSetup.Install. Install writes the embedded resource to a temporary file beside the
 * target, then moves it or replaces the existing file with it. When the existing file matches one
 * particular hash, or already carries an upgrade marker, the first line of the written copy is
 * rewritten into a marker that records the digest of the unmodified embedded text.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

internal static class PluginSetup
{
	/// <summary>
	/// Used both as the manifest resource name to read and as the destination file name.
	/// </summary>
	internal const string FileName = "GalraLin.lua";
	private const string OldRailwayHash = "F586405B8D72C3F8EFCF9D17BE8AE804E3EE5DAF767A8ED8ACB4FDEF69D7FEE2";
	private const string Railway110Hash = "462645E12B7B5AC02280674B63BB3E309037CF5FED5CA1E464C2BC6F395A21C6";
	private const string Railway120Hash = "04A7438985C24882CDCF2453B45D9142D04122419A84DAB6C771C4B3C36681D4";
	private const string Railway130Hash = "3D4DD2C7F56E234613DC2A9281F826D290DAEC7CE6B66B821AA17F3F6B51301D";
	private const string Railway140Hash = "E9358B4CC56A2AAC10F06E6C159344FBC989AB7FF10218DB659709D3A4BC86E2";
	private const string Railway150Hash = "E1F5D1F0829B8D24B8BBE70A1068CFC8FD3D303409E39C900EBC1B3A242686C7";
	private const string Railway160Hash = "2A7CD40B6BDCD73E8A5C8D0D2014D1D0D2FF36FA5619BCF2F8DDC2C840190330";
	private const string Railway170Hash = "B47BB6581F47103B40A9D9A540B3C71E643D665744B816CD8D49987E5ED1F987";
	private const string FreshMarker = "local upgradedFromOfficialRailway = false";
	/// <summary>
	/// A marked copy starts with this text, then 64 hex digest characters, then the embedded text
	/// with its first FreshMarker.Length characters removed, which begins with the line break.
	/// </summary>
	private const string UpgradeMarker = "local upgradedFromOfficialRailway = true -- SYMENEX Railway " + OldRailwayHash + " / ";

	[STAThread]
	private static int Main(string[] args)
	{
		var pluginDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Roblox", "Plugins");
		// Silent mode needs exactly this one argument and shows no UI. It returns 0 on success and
		// 1 after printing the message of one of the three filtered exception types; any other
		// exception is not caught here.
		if (args.Length == 1 && args[0] == "--upgrade-official-railway")
		{
			try
			{
				Install(pluginDirectory, true);
				return 0;
			}
			catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is System.Security.SecurityException)
			{
				Console.Error.WriteLine(exception.Message);
				return 1;
			}
		}

		Application.EnableVisualStyles();
		Application.SetCompatibleTextRenderingDefault(false);
		// Any other arguments must be exactly two: the flag and a rooted path. Otherwise a message
		// box is shown and the exit code is 1.
		if (args.Length != 0)
		{
			if (args.Length != 2 || args[0] != "--plugins-dir" || !Path.IsPathRooted(args[1]))
			{
				MessageBox.Show("Gebruik --plugins-dir met het volledige pad naar een pluginmap.", "TorsaNor Tickets");
				return 1;
			}
			pluginDirectory = args[1];
		}
		Application.Run(new SetupForm(pluginDirectory));
		return 0;
	}

	/// <summary>
	/// Produces uppercase hex with no separators, 64 characters for SHA-256, the same format as the
	/// hash constants it is compared with.
	/// </summary>
	private static string Digest(byte[] bytes)
	{
		using (var hash = SHA256.Create())
		{
			return BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "");
		}
	}

	/// <summary>
	/// Checks whether the bytes are a copy written by the upgrade branch of Install. The check
	/// passes only when the embedded digest equals the digest of the text rebuilt with FreshMarker
	/// in place of the marker.
	/// </summary>
	private static bool IsMarkedUpgrade(byte[] bytes)
	{
		var text = Encoding.UTF8.GetString(bytes);
		var bodyStart = UpgradeMarker.Length + 64;
		// The 64 digest characters occupy UpgradeMarker.Length to bodyStart - 1, so the character
		// at bodyStart must be the line break that starts the body.
		if (!text.StartsWith(UpgradeMarker, StringComparison.Ordinal) || text.Length <= bodyStart || (text[bodyStart] != '\n' && text[bodyStart] != '\r'))
		{
			return false;
		}
		// This rebuilds the string that was hashed at install time: FreshMarker plus the body,
		// which begins with "\n" or "\r\n".
		var fresh = FreshMarker + text.Substring(bodyStart);
		return text.Substring(UpgradeMarker.Length, 64) == Digest(Encoding.UTF8.GetBytes(fresh));
	}

	internal static void Install(string directory, bool requireOldRelease = false)
	{
		var destination = Path.Combine(directory, FileName);
		var existing = File.Exists(destination) ? File.ReadAllBytes(destination) : null;
		var existingDigest = existing == null ? null : Digest(existing);
		// Without an existing file the digest is null, which fails every comparison. Silent mode
		// therefore never installs into an empty folder; it requires one of the eight listed
		// digests.
		if (requireOldRelease && existingDigest != OldRailwayHash && existingDigest != Railway110Hash && existingDigest != Railway120Hash && existingDigest != Railway130Hash && existingDigest != Railway140Hash && existingDigest != Railway150Hash && existingDigest != Railway160Hash && existingDigest != Railway170Hash)
		{
			throw new IOException("De verwachte officiële Railway-installatie is niet aangetroffen.");
		}
		// Only OldRailwayHash or an already marked file selects the marked form. A reinstall over
		// a marked copy keeps the marker, and the other listed digests get a plain copy.
		var upgradingOfficialRailway = existingDigest == OldRailwayHash || (existing != null && IsMarkedUpgrade(existing));
		Directory.CreateDirectory(directory);
		// The temporary file sits in the target directory so that Move and Replace stay on one
		// volume. The random name combined with CreateNew avoids reusing an existing file.
		var temporary = Path.Combine(directory, ".syvivik-" + Guid.NewGuid().ToString("N") + ".tmp");
		try
		{
			using (var source = typeof(PluginSetup).Assembly.GetManifestResourceStream(FileName))
			using (var target = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
			{
				if (source == null)
				{
					throw new InvalidDataException("De ingebouwde plugin ontbreekt.");
				}
				if (upgradingOfficialRailway)
				{
					using (var reader = new StreamReader(source, Encoding.UTF8))
					{
						var text = reader.ReadToEnd();
						// The embedded text must start with the FreshMarker line, because its
						// length is cut off below and the rest is kept.
						if (!text.StartsWith(FreshMarker + "\n", StringComparison.Ordinal) && !text.StartsWith(FreshMarker + "\r\n", StringComparison.Ordinal))
						{
							throw new InvalidDataException("De herkomstregel ontbreekt in de ingebouwde plugin.");
						}
						var upgraded = UpgradeMarker + Digest(Encoding.UTF8.GetBytes(text)) + text.Substring(FreshMarker.Length);
						var bytes = Encoding.UTF8.GetBytes(upgraded);
						target.Write(bytes, 0, bytes.Length);
					}
				}
				else
				{
					source.CopyTo(target);
				}
				// Writes the data through to disk before the file takes the destination name.
				target.Flush(true);
			}
			if (existing == null)
			{
				// File.Move throws if a destination file has appeared since it was checked, so
				// nothing is overwritten.
				File.Move(temporary, destination);
			}
			else
			{
				// The destination is read again and its digest compared with the one taken
				// earlier. If another writer changed it in between, the install stops instead of
				// replacing that content.
				if (!File.Exists(destination) || Digest(File.ReadAllBytes(destination)) != existingDigest)
				{
					throw new IOException("De plugin is intussen gewijzigd. Start de installatie opnieuw.");
				}
				File.Replace(temporary, destination, null);
			}
		}
		finally
		{
			// After a successful Move or Replace the temporary file is gone. It remains only when
			// a step failed, and it is removed here.
			if (File.Exists(temporary))
			{
				File.Delete(temporary);
			}
		}
	}
}

internal sealed class SetupForm : Form
{
	private readonly TextBox directoryBox;
	private readonly Label status;
	private readonly Button install;
	private readonly Button browse;
	private readonly Button cancel;
	/// <summary>
	/// Set after a successful install; from then on the install button closes the form.
	/// </summary>
	private bool finished;

	internal SetupForm(string directory)
	{
		Text = "TorsaNor Tickets";
		Font = SystemFonts.MessageBoxFont;
		StartPosition = FormStartPosition.CenterScreen;
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MinimizeBox = false;
		MaximizeBox = false;
		ShowIcon = false;
		AutoScaleDimensions = new SizeF(96F, 96F);
		AutoScaleMode = AutoScaleMode.Dpi;
		ClientSize = new Size(560, 258);
		var layout = new TableLayoutPanel
		{
			Dock = DockStyle.Fill,
			Padding = new Padding(20),
			ColumnCount = 2,
			RowCount = 6
		};
		layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
		layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
		layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
		layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		Controls.Add(layout);

		var title = new Label
		{
			Text = "Ticketbord voor Roblox Studio",
			AutoSize = true,
			Font = new Font(Font.FontFamily, 15F, FontStyle.Bold),
			Margin = new Padding(0, 0, 0, 6)
		};
		layout.Controls.Add(title, 0, 0);
		layout.SetColumnSpan(title, 2);
		var intro = new Label
		{
			Text = "Installeer of werk de TorsaNor-plugin bij voor dit Windows-account.",
			AutoSize = true,
			Margin = new Padding(0, 0, 0, 16)
		};
		layout.Controls.Add(intro, 0, 1);
		layout.SetColumnSpan(intro, 2);
		var directoryLabel = new Label { Text = "Pluginmap van Roblox Studio", AutoSize = true, Margin = new Padding(0, 0, 0, 3) };
		layout.Controls.Add(directoryLabel, 0, 2);
		layout.SetColumnSpan(directoryLabel, 2);
		directoryBox = new TextBox
		{
			ReadOnly = true,
			Text = directory,
			AccessibleName = directoryLabel.Text,
			Anchor = AnchorStyles.Left | AnchorStyles.Right,
			Margin = new Padding(0, 0, 8, 0)
		};
		browse = new Button { Text = "Wijzigen…", AutoSize = true, Margin = Padding.Empty };
		browse.Click += ChooseDirectory;
		layout.Controls.Add(directoryBox, 0, 3);
		layout.Controls.Add(browse, 1, 3);

		status = new Label { Dock = DockStyle.Fill, Margin = new Padding(0, 12, 0, 4), AutoEllipsis = true };
		layout.Controls.Add(status, 0, 4);
		layout.SetColumnSpan(status, 2);

		var buttons = new FlowLayoutPanel
		{
			AutoSize = true,
			Dock = DockStyle.Fill,
			FlowDirection = FlowDirection.RightToLeft,
			WrapContents = false,
			Margin = Padding.Empty
		};
		// Its DialogResult closes the modal form without a handler.
		cancel = new Button { Text = "Annuleren", AutoSize = true, DialogResult = DialogResult.Cancel };
		install = new Button { Text = "Installeren", AutoSize = true };
		install.Click += InstallPlugin;
		buttons.Controls.Add(install);
		buttons.Controls.Add(cancel);
		layout.Controls.Add(buttons, 0, 5);
		layout.SetColumnSpan(buttons, 2);
		AcceptButton = install;
		CancelButton = cancel;
		ActiveControl = install;
	}

	private void ChooseDirectory(object sender, EventArgs e)
	{
		using (var dialog = new FolderBrowserDialog())
		{
			dialog.Description = "Kies de map die Roblox Studio gebruikt voor lokale plugins.";
			// The folder browser starts at the folder currently shown.
			dialog.SelectedPath = directoryBox.Text;
			if (dialog.ShowDialog(this) == DialogResult.OK)
			{
				directoryBox.Text = dialog.SelectedPath;
			}
		}
	}

	/// <summary>
	/// The first successful click installs and the next one closes the form. After a caught failure
	/// the form stays as it was, so the user can choose another folder and retry.
	/// </summary>
	private void InstallPlugin(object sender, EventArgs e)
	{
		if (finished)
		{
			Close();
			return;
		}
		try
		{
			PluginSetup.Install(directoryBox.Text);
		}
		catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is System.Security.SecurityException)
		{
			MessageBox.Show(this, "Installeren is niet gelukt. Controleer de gekozen pluginmap.\n\n" + exception.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
			return;
		}
		finished = true;
		browse.Enabled = false;
		cancel.Visible = false;
		install.Text = "Sluiten";
		// Escape now also goes through this handler, and because finished is true it closes the
		// form.
		CancelButton = install;
		status.Text = "Geïnstalleerd. Sla je werk op en heropen Studio. Open Plugins → Tickets en log in met je TorsaNor-account.";
	}
}
