using System;
using System.Windows.Forms;
using System.IO.Compression;

namespace cRPGLauncher
{
	#region EventArgs

	public class cRPGUpdaterActionLoggedEventArgs : EventArgs
	{
		public string Text { get; private set; }

		public cRPGUpdaterActionLoggedEventArgs(string text)
		{
			Text = text;
		}
	}

	public class cRPGUpdaterProgressChangedEventArgs : EventArgs
	{
		public int Progress { get; private set; }
		public string Text { get; private set; }

		public cRPGUpdaterProgressChangedEventArgs(int progress, string text)
		{
			Progress = progress;
			Text = text;
		}
	}

	public class cRPGUpdaterCompletedEventArgs : EventArgs
	{
		public CompleteType Type { get; private set; }
		public bool Error { get; private set; }
		public string Text { get; private set; }

		public cRPGUpdaterCompletedEventArgs(CompleteType type)
			: this(false, "")
		{
			// Set after the chained constructor, replacing its Error type. Error stays false.
			Type = type;
		}

		/// <summary>
		/// Error results always report CompleteType.Error.
		/// </summary>
		public cRPGUpdaterCompletedEventArgs(bool error, string text)
		{
			Error = error;
			Text = text;
			Type = CompleteType.Error;
		}
	}

	public class cRPGUpdaterUpdateAvailableEventArgs : EventArgs
	{
		public UpdateType Type { get; private set; }
		public cRPGVersion MyVersion { get; private set; }
		public cRPGVersion NewVersion { get; private set; }

		/// <summary>
		/// Handlers set these to choose the response, and all start false.
		/// </summary>
		public bool Update { get; set; }
		public bool Repair { get; set; }
		public bool Abort { get; set; }

		public cRPGUpdaterUpdateAvailableEventArgs(UpdateType type, cRPGVersion myVersion, cRPGVersion newVersion)
		{
			Type = type;
			MyVersion = myVersion;
			NewVersion = newVersion;

			Update = false;
			Repair = false;
			Abort = false;
		}
	}

	#endregion EventArgs

	public class cRPGVersion
	{
		public uint Major { get; private set; }
		public uint Minor { get; private set; }
		public uint Build { get; private set; }
		public uint Internal { get; private set; }

		public cRPGVersion(string version)
		{
			string[] parts = version.Trim().Split('.');
			Major = uint.Parse(parts[0]);
			Minor = uint.Parse(parts[1]);
			Build = uint.Parse(parts[2]);
			Internal = uint.Parse(parts[3]);
		}

		public cRPGVersion()
			: this(0, 0, 0, 0)
		{
		}

		public cRPGVersion(uint major, uint minor, uint build, uint intern)
		{
			Major = major;
			Minor = minor;
			Build = build;
			Internal = intern;
		}

		public int Compare(cRPGVersion version)
		{
			if (Major > version.Major)
				return 1;
			if (Major < version.Major)
				return -1;
			if (Minor > version.Minor)
				return 1;
			if (Minor < version.Minor)
				return -1;
			if (Build > version.Build)
				return 1;
			if (Build < version.Build)
				return -1;
			if (Internal > version.Internal)
				return 1;
			if (Internal < version.Internal)
				return -1;
			return 0;
		}

		/// <summary>
		/// Names the most significant part that differs, or None when all four match.
		/// </summary>
		public cRPGVersionDifference GetDifference(cRPGVersion version)
		{
			if (Major != version.Major)
				return cRPGVersionDifference.Major;
			if (Minor != version.Minor)
				return cRPGVersionDifference.Minor;
			if (Build != version.Build)
				return cRPGVersionDifference.Build;
			if (Internal != version.Internal)
				return cRPGVersionDifference.Internal;
			return cRPGVersionDifference.None;
		}

		public override string ToString()
		{
			return String.Format("{0}.{1}.{2}.{3}", Major, Minor, Build, Internal);
		}
	}
}
