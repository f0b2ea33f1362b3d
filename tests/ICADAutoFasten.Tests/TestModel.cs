using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json;
using sxnet;
using Xunit;

// The stand-in's model path is an environment variable and the tool logs through Console, both
// process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ICADAutoFasten.Tests
{
    /// <summary>
    /// Paths of the shipped files, stand-in models written for a test, and a driver that answers
    /// the tool's dialogs while a run is in progress.
    /// </summary>
    internal static class TestModel
    {
        public static readonly string RepoRoot = FindRepoRoot();
        public static readonly string ShippedSettings = Path.Combine(RepoRoot, "bolt_placement.json");
        public static readonly string SampleModel = Path.Combine(RepoRoot, "stubs", "sxnet", "sample_model.json");

        private static string FindRepoRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "bolt_placement.json")))
                dir = dir.Parent;
            return dir.FullName;
        }

        /// <summary>
        /// The shipped settings with bolt_dir taken from the repository root, as the README's start
        /// command does by starting there.
        /// </summary>
        public static BoltConfig LoadShippedConfig()
        {
            var config = BoltConfig.Load(ShippedSettings);
            config.BoltDir = Path.Combine(RepoRoot, config.BoltDir);
            return config;
        }

        public static object Pos(double x, double y, double z) => new { x, y, z };

        /// <summary>
        /// A hole whose axis points down (-Z) from its origin.
        /// </summary>
        public static object Hole(string name, string detail, double x, double y, double z, bool through, params (string name, double value)[] parameters) => new
        {
            name,
            detail_name = detail,
            penetrate = through,
            cs = new { org = Pos(x, y, z), zvec = Pos(0, 0, -1) },
            param_list = parameters.Select(p => new { pname_raw = p.name, value = p.value })
        };

        public static object Circle(double radius, double x, double y, double z) => new { radius, cp = Pos(x, y, z) };

        /// <summary>
        /// A 100 x 60 plate from zMin to zMax holding one segment.
        /// </summary>
        public static object Plate(long id, string name, double zMin, double zMax, object[] holes, params object[] circles) => new
        {
            id,
            name,
            extent = new { min = Pos(0, 0, zMin), max = Pos(100, 60, zMax) },
            segments = new[] { new { id = id * 10 + 1, holes, circles } }
        };

        public static object Fastener(long id, string name, object origin, double x, double y, double zMin, double zMax) => new
        {
            id,
            name,
            origin,
            extent = new { min = Pos(x - 3, y - 3, zMin), max = Pos(x + 3, y + 3, zMax) }
        };

        /// <summary>
        /// Writes a model file and points the stand-in at it; returns its path.
        /// </summary>
        public static string Write(long[] selection, params object[] parts)
        {
            string path = Path.Combine(Path.GetTempPath(), "sxnet_" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(path, JsonConvert.SerializeObject(new { selection, parts }));
            Environment.SetEnvironmentVariable("SXNET_MODEL", path);
            return path;
        }

        /// <summary>
        /// A copy of the shipped sample model, pointed at by the stand-in.
        /// </summary>
        public static string CopySample()
        {
            string path = Path.Combine(Path.GetTempPath(), "sxnet_" + Guid.NewGuid().ToString("N") + ".json");
            File.Copy(SampleModel, path);
            Environment.SetEnvironmentVariable("SXNET_MODEL", path);
            return path;
        }

        public static List<dynamic> Parts(string modelPath) =>
            ((IEnumerable<dynamic>)JsonConvert.DeserializeObject<dynamic>(File.ReadAllText(modelPath)).parts).ToList();

        /// <summary>
        /// Runs the tool's Main from the repository root, answering its dialogs; returns the log.
        /// </summary>
        public static string RunTool(Action<Form> answer)
        {
            TextWriter output = Console.Out;
            string cwd = Environment.CurrentDirectory;
            Environment.CurrentDirectory = RepoRoot;
            try
            {
                AnswerDialogs(answer, () => Program.Main(new string[0]));
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
                Console.SetOut(output);
                Console.SetError(output);
            }
            return File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ICADAutoFasten.log"));
        }

        /// <summary>
        /// Runs the action, handing each form that it shows to answer once, while the form's own
        /// message loop runs. A form whose answer fails is closed, and the failure rethrown.
        /// </summary>
        public static void AnswerDialogs(Action<Form> answer, Action run)
        {
            var handled = new HashSet<Form>();
            Exception failure = null;
            using (var timer = new Timer { Interval = 200 })
            {
                timer.Tick += (_, __) =>
                {
                    foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Visible && f.Modal && handled.Add(f)).ToList())
                    {
                        try
                        {
                            answer(form);
                        }
                        catch (Exception ex)
                        {
                            failure = failure ?? ex;
                            form.Close();
                        }
                    }
                };
                timer.Start();
                run();
            }
            if (failure != null)
                throw failure;
        }

        public static IEnumerable<Control> AllControls(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(AllControls(c)));

        public static T Find<T>(Control parent, Func<T, bool> match = null) where T : Control =>
            AllControls(parent).OfType<T>().First(c => match == null || match(c));
    }
}
