/*
 * Keeps the previous copy of a file while it is rewritten. CreateText moves the old file to a
 * ".old" name, and Close deletes that copy only when Ok. OpenText reads ".old" first, because its
 * presence means the last write never closed successfully.
 */
using System.IO;

class SafeFile {
	// File.Exists and File.Move do not follow MONO_IOMAP, so "dns\\x" becomes "dns/x" off Windows.
	static string Local(string Filename) { return Filename.Replace('\\', Path.DirectorySeparatorChar); }

	public static StreamWriter CreateText(string Filename) {
		Filename = Local(Filename);
		string TempName = Filename + ".old";

		// An existing .old is left in place, since it holds the last complete copy.
		if (File.Exists(Filename) && !File.Exists(TempName))
			File.Move(Filename, TempName);

		return File.CreateText(Filename);
	}

	public static void Close(StreamWriter F, string Filename, bool Ok) {
		Filename = Local(Filename);
		F.Close();
		if (Ok) {
			string TempName = Filename + ".old";
			File.Delete(TempName);
		}
	}

	public static StreamReader OpenText(string Filename) {
		Filename = Local(Filename);
		string TempName = Filename + ".old";

		if (File.Exists(TempName)) {
			return File.OpenText(TempName);
		} else if (File.Exists(Filename)) {
			return File.OpenText(Filename);
		} else {
			return null;
		}
	}
}
