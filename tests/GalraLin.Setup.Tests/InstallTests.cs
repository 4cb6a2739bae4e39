/*
 * Checks how PluginSetup.Install writes the plugin embedded in its assembly into a Plugins folder
 * under a fresh temporary root. Each test expects one of two results: the bundled bytes written as
 * they are, or a marked copy built by Marked. Other tests check that silent mode throws and leaves
 * a missing or unknown copy untouched.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Xunit;

public sealed class InstallTests : IDisposable
{
	private const string FreshMarker = "local upgradedFromOfficialRailway = false";
	/// <summary>
	/// xUnit builds a new instance for every test, so each test gets its own root, and Dispose
	/// deletes it afterwards.
	/// </summary>
	private readonly string root = Path.Combine(Path.GetTempPath(), "galralin-" + Guid.NewGuid().ToString("N"));
	private readonly string directory;
	private readonly string destination;
	private readonly byte[] bundled;

	public InstallTests()
	{
		directory = Path.Combine(root, "Roblox", "Plugins");
		destination = Path.Combine(directory, PluginSetup.FileName);
		// The tests compare installed files against this copy of the resource embedded under the
		// plugin's file name.
		using (var source = typeof(PluginSetup).Assembly.GetManifestResourceStream(PluginSetup.FileName))
		using (var copy = new MemoryStream())
		{
			source.CopyTo(copy);
			bundled = copy.ToArray();
		}
	}

	public void Dispose()
	{
		if (Directory.Exists(root))
		{
			Directory.Delete(root, true);
		}
	}

	private static string Digest(string text)
	{
		using (var hash = SHA256.Create())
		{
			// Yields 64 uppercase hex characters with the separators removed.
			return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "");
		}
	}

	/// <summary>
	/// A marked copy as the summary on UpgradeMarker describes it: the marker, the digest of the
	/// fresh text, then that text from its first line break on.
	/// </summary>
	private static string Marked(string fresh)
	{
		// Reads the private constant through reflection, so the expected text follows whatever
		// PluginSetup defines.
		var marker = (string)typeof(PluginSetup).GetField("UpgradeMarker", BindingFlags.NonPublic | BindingFlags.Static).GetRawConstantValue();
		// Substring drops exactly the FreshMarker prefix, so the text passed in must start with
		// it.
		return marker + Digest(fresh) + fresh.Substring(FreshMarker.Length);
	}

	[Fact]
	public void DialogInstallCreatesTheFolderAndWritesTheBundledPlugin()
	{
		PluginSetup.Install(directory);

		Assert.Equal(bundled, File.ReadAllBytes(destination));
	}

	[Fact]
	public void UpdateOverAnUnmarkedCopyWritesThePlainTextAndLeavesNoTemporaryFile()
	{
		Directory.CreateDirectory(directory);
		File.WriteAllText(destination, FreshMarker + "\n-- een oudere versie\n");

		PluginSetup.Install(directory);

		Assert.Equal(bundled, File.ReadAllBytes(destination));
		// A single entry means no temporary file was left behind.
		Assert.Equal(new[] { destination }, Directory.GetFiles(directory));
	}

	[Fact]
	public void MarkedCopyStaysMarkedAndAnEditedOneGetsThePlainText()
	{
		Directory.CreateDirectory(directory);
		var marked = Marked(FreshMarker + "\n-- een eerder gemarkeerde versie\n");
		File.WriteAllText(destination, marked);

		PluginSetup.Install(directory);

		Assert.Equal(Marked(Encoding.UTF8.GetString(bundled)), File.ReadAllText(destination));

		// The appended line stops the embedded digest from matching the text, so the copy now
		// counts as edited.
		File.WriteAllText(destination, marked + "-- daarna bewerkt\n");

		PluginSetup.Install(directory);

		Assert.Equal(bundled, File.ReadAllBytes(destination));
	}

	[Fact]
	public void SilentModeReplacesNoMissingOrUnknownCopy()
	{
		Directory.CreateDirectory(directory);

		Assert.Throws<IOException>(() => PluginSetup.Install(directory, true));
		// The missing copy is not created.
		Assert.Empty(Directory.GetFileSystemEntries(directory));

		File.WriteAllText(destination, "-- een onbekende kopie\n");

		Assert.Throws<IOException>(() => PluginSetup.Install(directory, true));
		Assert.Equal("-- een onbekende kopie\n", File.ReadAllText(destination));
		Assert.Equal(new[] { destination }, Directory.GetFileSystemEntries(directory));
	}
}
