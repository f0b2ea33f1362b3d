/*
 * Detects whether CAD entities are fasteners and provides the logging, version text and dialog
 * helpers around that check. IsFastenerEntity forwards to IsFastenerEntityDetailed, which
 * normalizes the entity and tests its own name and then its owning part. Each part is tested by
 * IsFastenerPart, which uses ContainsFastenerKeyword and IsExistingBoltCandidate. Part-level
 * results are cached in two caches that ResetDetectionCaches clears. InitializeLogging must run
 * first so that Console output reaches the log file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using sxnet;

namespace ICADAutoFasten {
	public partial class Program {
		/// <summary>
		/// Holds the log file's writer; Console.Out and Console.Error write through a synchronized
		/// wrapper around it.
		/// </summary>
		private static StreamWriter _logWriter;
		[DllImport("user32.dll")]
		private static extern IntPtr GetForegroundWindow();
		[DllImport("user32.dll")]
		private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

		/// <summary>
		/// Matches Japanese bolt and screw terms exactly, and English "bolt" and "screw" in any
		/// letter case. Null, empty or blank names never match.
		/// </summary>
		static bool ContainsFastenerKeyword(string name) {
			if (string.IsNullOrWhiteSpace(name)) return false;
			return name.Contains("ボルト")
				|| name.Contains("小ねじ")
				|| name.Contains("ねじ")
				|| name.IndexOf("bolt", StringComparison.OrdinalIgnoreCase) >= 0
				|| name.IndexOf("screw", StringComparison.OrdinalIgnoreCase) >= 0;
		}

		/// <summary>
		/// A matching part name returns early, so IsExistingBoltCandidate runs only for parts whose
		/// names don't match.
		/// </summary>
		static bool IsFastenerPart(SxEntPart p) {

			if (
				ContainsFastenerKeyword(TryGet(() => (string)((dynamic)p).name, ""))
			) return true;

			return IsExistingBoltCandidate(p, out _);
		}

		static bool IsFastenerEntity(dynamic entity) {
			long resolveTicks;
			long fastenerPartTicks;
			long existingBoltTicks;
			return IsFastenerEntityDetailed(entity, out resolveTicks, out fastenerPartTicks, out existingBoltTicks);
		}

		/// <summary>
		/// Each out value is a sum of Stopwatch ticks for one kind of check; a check that does not
		/// run leaves its value at zero. Checks run from cheapest to costliest and stop at the
		/// first match.
		/// </summary>
		static bool IsFastenerEntityDetailed(dynamic entity, out long resolveTicks, out long fastenerPartTicks, out long existingBoltTicks) {
			resolveTicks = 0L;
			fastenerPartTicks = 0L;
			existingBoltTicks = 0L;

			// Every later test works on the normalized entity; a null result means the entity is
			// not a fastener.
			entity = NormalizeSelectedEntity(entity);
			if (entity == null) return false;

			var partEntity = entity as SxEntPart;
			if (partEntity != null) {
				var sw = Stopwatch.StartNew();
				bool isFastener = IsFastenerPart(partEntity);
				sw.Stop();
				fastenerPartTicks += sw.ElapsedTicks;
				if (isFastener) return true;
			}

			// Runs for non-part entities and for parts that failed the part test, using the
			// entity's own name.
			if (
				ContainsFastenerKeyword(TryGet(() => (string)entity.name, ""))
			) return true;

			// Resolving the owning part is timed separately, so its cost shows in resolveTicks
			// even when no part is found.
			var resolveSw = Stopwatch.StartNew();
			dynamic p = ResolveOwningPartLight(entity);
			resolveSw.Stop();
			resolveTicks += resolveSw.ElapsedTicks;
			if (p != null) {
				var sw = Stopwatch.StartNew();
				bool isFastener = IsFastenerPart(p);
				sw.Stop();
				fastenerPartTicks += sw.ElapsedTicks;
				if (isFastener) return true;

				// IsExistingBoltCandidate is called here again, so its time is counted in
				// existingBoltTicks; the extent it returns is not used.
				var boltSw = Stopwatch.StartNew();
				object extent;
				bool isExistingBolt = IsExistingBoltCandidate(p, out extent);
				boltSw.Stop();
				existingBoltTicks += boltSw.ElapsedTicks;
				if (isExistingBolt) return true;
			}

			return false;
		}

		static void InitializeLogging() {
			// Passing false overwrites the log on each run; the encoding writes no byte-order
			// mark, and AutoFlush keeps the file current if the process stops suddenly.
			_logWriter = new StreamWriter(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ICADAutoFasten.log"), false, new UTF8Encoding(false)) { AutoFlush = true };
			var writer = TextWriter.Synchronized(_logWriter);
			Console.SetOut(writer);
			Console.SetError(writer);
			Console.WriteLine("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] ICADAutoFasten start");
		}

		static void LogElapsed(string phase, Stopwatch stopwatch) {
			if (stopwatch == null) return;
			Console.WriteLine("[TIME] " + phase + ": " + stopwatch.ElapsedMilliseconds + " ms");
		}

		static void ResetDetectionCaches() {
			_partHasHoleFeatureCache.Clear();
			_existingBoltCandidateCache.Clear();
		}

		static void ShowErrorDialog(string message, string title = "ICADAutoFasten") {
			ShowMessageDialog(message, title, MessageBoxIcon.Error);
		}

		static bool ShowInfoDialog(string message, string title = "ICADAutoFasten") {
			// Returns true only when the guide dialog closes with OK; cancelling or closing it
			// returns false.
			using (var dialog = new ExecutionGuideDialog(AttachVersionText(message), AttachVersionTitle(title), GetDialogAnchorPoint())) {
				return dialog.ShowDialog() == DialogResult.OK;
			}
		}

		static void ShowMessageDialog(string message, string title, MessageBoxIcon icon) {
			// A hidden, topmost 1x1 form owns the message box so the box opens on top of other
			// windows; the form's location is set in Load because StartPosition is Manual.
			using (var topMostHost = new Form()) {
				topMostHost.StartPosition = FormStartPosition.Manual;
				topMostHost.Size = new Size(1, 1);
				topMostHost.ShowInTaskbar = false;
				topMostHost.FormBorderStyle = FormBorderStyle.FixedToolWindow;
				topMostHost.Opacity = 0;
				topMostHost.TopMost = true;
				topMostHost.Load += delegate {
					topMostHost.Location = GetDialogAnchorPoint();
				};
				topMostHost.Show();
				MessageBox.Show(
					topMostHost,
					AttachVersionText(message),
					title,
					MessageBoxButtons.OK,
					icon);
			}
		}

		static string AttachVersionText(string message) {
			string version = GetDisplayVersion();
			if (string.IsNullOrWhiteSpace(version)) return message ?? string.Empty;
			if (string.IsNullOrWhiteSpace(message)) return version;
			return message + "\r\n\r\n" + version;
		}

		static string AttachVersionTitle(string title) {
			string version = GetDisplayVersion();
			if (string.IsNullOrWhiteSpace(version)) return title ?? "ICADAutoFasten";
			string baseTitle = string.IsNullOrWhiteSpace(title) ? "ICADAutoFasten" : title;
			// Keeps the title as it is if it already contains the version. For example, "Error"
			// with "v1.2" becomes "Error (v1.2)".
			if (baseTitle.IndexOf(version, StringComparison.OrdinalIgnoreCase) >= 0) return baseTitle;
			return baseTitle + " (" + version + ")";
		}

		static string GetDisplayVersion() {
			try {
				var assembly = Assembly.GetEntryAssembly() ?? typeof(Program).Assembly;
				var infoVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
				if (!string.IsNullOrWhiteSpace(infoVersion)) return NormalizeDisplayVersion(infoVersion);
				Version version = assembly.GetName().Version;
				return version == null ? string.Empty : NormalizeDisplayVersion(version.ToString());
			} catch {
				return string.Empty;
			}
		}

		/// <summary>
		/// Drops build metadata after '+' and any text after a space, then adds a "v" prefix if one
		/// is missing. For example, " 1.2.3+abc " becomes "v1.2.3".
		/// </summary>
		static string NormalizeDisplayVersion(string version) {
			if (string.IsNullOrWhiteSpace(version)) return string.Empty;
			string trimmed = version.Trim();
			int plusIndex = trimmed.IndexOf('+');
			if (plusIndex >= 0) trimmed = trimmed.Substring(0, plusIndex);
			int spaceIndex = trimmed.IndexOf(' ');
			if (spaceIndex >= 0) trimmed = trimmed.Substring(0, spaceIndex);
			return trimmed.StartsWith("v", StringComparison.OrdinalIgnoreCase) ? trimmed : "v" + trimmed;
		}

		static bool IsIcadCommunicationUnavailable(Exception ex) {
			// Walks the whole InnerException chain, because the connection error may be wrapped.
			// 10061 is the Winsock connection-refused code, and the message tests cover errors
			// that only report the failure as text.
			for (Exception current = ex; current != null; current = current.InnerException) {
				var socket = current as System.Net.Sockets.SocketException;
				if (socket != null && socket.ErrorCode == 10061) return true;
				string text = current.Message ?? string.Empty;
				if (text.IndexOf("127.0.0.1:3999", StringComparison.OrdinalIgnoreCase) >= 0
					|| text.IndexOf("SocketErrCode = 10061", StringComparison.OrdinalIgnoreCase) >= 0
					|| text.IndexOf("接続できませんでした", StringComparison.OrdinalIgnoreCase) >= 0) {
					return true;
				}
			}
			return false;
		}

		static Point GetDialogAnchorPoint() {
			try {
				IntPtr hwnd = GetForegroundWindow();
				RECT rect;
				if (hwnd != IntPtr.Zero && GetWindowRect(hwnd, out rect)) {
					// Gives the centre of the foreground window. For a window from Left 100 to
					// Right 900, x is 100 + 400 = 500. Math.Max keeps a negative width from
					// shifting the point left.
					int x = rect.Left + Math.Max(0, (rect.Right - rect.Left) / 2);
					int y = rect.Top + Math.Max(0, (rect.Bottom - rect.Top) / 2);
					return new Point(x, y);
				}
			} catch { }
			// Fallback point used when there is no foreground window or its bounds cannot be read.
			return new Point(-2000, -2000);
		}
	}
}
