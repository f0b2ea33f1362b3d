// Stand-in for the CAD host's .NET API (sxnet). The host itself, a CAD system, can't run here, so
// this library holds a model read from a JSON file and does on that model the work that
// ICADAutoFasten asks for: only the members the tool calls, written from its callers.
//
// The model file's path comes from the environment variable SXNET_MODEL. Unset, the host counts
// as not running: SxWF.getActive() throws SocketException 10061 (connection refused). Set to a
// file that isn't there, no model window is active: getActive() returns null. The file is JSON:
// {
//   "selection": [1],                                  ids of the selected entities
//   "parts": [{
//     "id": 1, "name": "上板",
//     "extent": { "min": { "x": 0, "y": 0, "z": 10 }, "max": { "x": 100, "y": 100, "z": 20 } },
//     "origin": { "x": 0, "y": 0, "z": 0 },            optional: getInfDetail().pos
//     "segments": [{
//       "id": 11,
//       "holes": [{ "name": "ザグリ穴", "detail_name": "M8", "penetrate": true,
//                   "cs": { "org": { ... }, "zvec": { ... } },
//                   "param_list": [{ "pname_raw": "d", "value": 9.0 }] }],
//       "circles": [{ "radius": 4.5, "cp": { ... } }]   the segment's circle edges
//     }],
//     "pattern": "M6", "vars": { "l": 20.0 }, "vec": { ... }, "xdir": { ... }   set on placed bolts
//   }]
// }
// A bolt part file (SxFileMachinePart) is JSON too:
// { "name": "六角穴付きボルト", "vars": ["d", "l", "b"], "patterns": { "M6": [6, 20, 18] } }
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;

namespace sxnet
{
    public class SxPos
    {
        public float x, y, z;

        public SxPos(float x, float y, float z)
        {
            this.x = x; this.y = y; this.z = z;
        }
    }

    public class SxVec
    {
        public float x, y, z;

        public SxVec(float x, float y, float z)
        {
            this.x = x; this.y = y; this.z = z;
        }
    }

    /// <summary>
    /// One axis of a box, read as ext.x.min.
    /// </summary>
    public class SxRange
    {
        public float min, max;
    }

    /// <summary>
    /// Answers both ext.min.x and ext.x.min.
    /// </summary>
    public class SxBox
    {
        public SxPos min { get; set; }
        public SxPos max { get; set; }

        [JsonIgnore] public SxRange x => new SxRange { min = min.x, max = max.x };
        [JsonIgnore] public SxRange y => new SxRange { min = min.y, max = max.y };
        [JsonIgnore] public SxRange z => new SxRange { min = min.z, max = max.z };

        internal bool Overlaps(SxBox other)
        {
            return min.x <= other.max.x && max.x >= other.min.x
                && min.y <= other.max.y && max.y >= other.min.y
                && min.z <= other.max.z && max.z >= other.min.z;
        }
    }

    public class SxInfDetail
    {
        public SxPos pos;
    }

    public class SxEnt
    {
        [JsonProperty("id")] public long ID { get; set; }
        public string name { get; set; }
        [JsonProperty("extent")] internal SxBox extent;
        [JsonProperty("origin")] internal SxPos origin;

        public SxBox getExtent() => extent;

        public SxInfDetail getInfDetail() => origin == null ? null : new SxInfDetail { pos = origin };
    }

    public class SxEntPart : SxEnt
    {
        [JsonProperty("segments")] internal List<SxEntSeg> segments = new List<SxEntSeg>();
        [JsonProperty("pattern")] internal string pattern;
        [JsonProperty("vars")] internal Dictionary<string, double> vars;
        [JsonProperty("vec")] internal SxVec vec;
        [JsonProperty("xdir")] internal SxVec xdir;

        public SxEntSeg[] getInfSegList() => segments.ToArray();
    }

    public class SxEntSeg : SxEnt
    {
        [JsonProperty("holes")] internal SxInfHole[] holes = new SxInfHole[0];
        [JsonProperty("circles")] internal SxGeomCircle[] circles = new SxGeomCircle[0];
        [JsonIgnore] internal SxEntPart part;

        public SxEntPart getPart() => part;

        public static SxInfHole[][] getInfHoleList(SxEntSeg[] segs) => segs.Select(s => s.holes).ToArray();

        public static SxEdge[][] getEdgeList(SxEntSeg[] segs) =>
            segs.Select(s => s.circles.Select(c => new SxEdge(c)).ToArray()).ToArray();
    }

    public class SxCs
    {
        public SxPos org;
        public SxVec zvec;
    }

    public class SxInfHoleParam
    {
        public string pname_raw;
        public double value;
    }

    public class SxInfHole
    {
        public string name;
        public string detail_name;
        public SxCs cs;
        public bool penetrate;
        public SxInfHoleParam[] param_list = new SxInfHoleParam[0];
    }

    public abstract class SxGeom
    {
    }

    public class SxGeomCircle : SxGeom
    {
        public double radius;
        public SxPos cp;
    }

    public class SxEdge
    {
        private readonly SxGeom _geom;

        internal SxEdge(SxGeom geom)
        {
            _geom = geom;
        }

        public SxGeom getGeom() => _geom;

        public static SxGeom[] getGeomList(SxEdge[] edges) => edges.Select(e => e.getGeom()).ToArray();
    }

    /// <summary>
    /// The model window: the parts of the model file and its selection.
    /// </summary>
    public class SxWF
    {
        internal static SxWF active;
        [JsonIgnore] private string _path;
        [JsonProperty("selection")] internal List<long> selection = new List<long>();
        [JsonProperty("parts")] internal List<SxEntPart> parts = new List<SxEntPart>();

        public static SxWF getActive()
        {
            string path = Environment.GetEnvironmentVariable("SXNET_MODEL");
            if (string.IsNullOrEmpty(path))
                throw new SocketException(10061);
            if (!File.Exists(path))
                return active = null;

            var wf = JsonConvert.DeserializeObject<SxWF>(File.ReadAllText(path, Encoding.UTF8));
            wf._path = path;
            foreach (var part in wf.parts)
                foreach (var seg in part.segments)
                    seg.part = part;
            return active = wf;
        }

        public SxEnt[] getEntList(SxBox box, bool _) =>
            parts.Where(p => p.extent != null && p.extent.Overlaps(box)).ToArray<SxEnt>();

        public SxEntPart[] getPartList() => parts.ToArray();

        internal IEnumerable<SxEnt> AllEntities() => parts.Concat<SxEnt>(parts.SelectMany(p => p.segments));

        internal void Save()
        {
            var settings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
            File.WriteAllText(_path, JsonConvert.SerializeObject(this, Formatting.Indented, settings), new UTF8Encoding(false));
        }
    }

    public static class SxSys
    {
        /// <summary>
        /// The selected entities of the active model window.
        /// </summary>
        public static SxEnt[] getEntList(int _)
        {
            var wf = SxWF.active;
            if (wf == null) return null;
            return wf.selection.Select(id => wf.AllEntities().FirstOrDefault(e => e.ID == id)).Where(e => e != null).ToArray();
        }
    }

    /// <summary>
    /// A parametric bolt part file: named variables and, per pattern (size), their values.
    /// </summary>
    public class SxFileMachinePart
    {
        [JsonProperty("name")] private string _name = "";
        [JsonProperty("vars")] private string[] _vars = new string[0];
        [JsonProperty("patterns")] private Dictionary<string, double[]> _patterns = new Dictionary<string, double[]>();

        public SxFileMachinePart(string dir, string fileName)
        {
            JsonConvert.PopulateObject(File.ReadAllText(Path.Combine(dir, fileName), Encoding.UTF8), this);
        }

        public string[] getPatternNames() => _patterns.Keys.ToArray();

        public double[] getVarValues(string pattern) =>
            _patterns.TryGetValue(pattern, out var values) ? (double[])values.Clone() : null;

        public int getVarIndex(string name) => Array.IndexOf(_vars, name);

        public void setVarValues(string pattern, double[] values)
        {
            _patterns[pattern] = (double[])values.Clone();
        }

        /// <summary>
        /// Adds the bolt of this pattern to the active model at pos and writes the model file back;
        /// null for an unknown pattern or with no active model.
        /// </summary>
        public SxEntPart open(int mode, string pattern, SxPos pos, SxVec vec, SxVec xDir, bool show)
        {
            var wf = SxWF.active;
            if (wf == null || !_patterns.TryGetValue(pattern, out var values)) return null;

            var vars = new Dictionary<string, double>();
            for (int i = 0; i < _vars.Length && i < values.Length; i++)
                vars[_vars[i]] = values[i];
            // The extent is a cube around the position, as wide as twice the bolt length.
            float half = vars.TryGetValue("l", out double length) ? (float)length : 10f;
            var part = new SxEntPart
            {
                ID = wf.AllEntities().Select(e => e.ID).DefaultIfEmpty(0).Max() + 1,
                name = _name + " " + pattern,
                pattern = pattern,
                vars = vars,
                vec = vec,
                xdir = xDir,
                origin = pos,
                extent = new SxBox
                {
                    min = new SxPos(pos.x - half, pos.y - half, pos.z - half),
                    max = new SxPos(pos.x + half, pos.y + half, pos.z + half)
                }
            };
            wf.parts.Add(part);
            wf.Save();
            return part;
        }
    }
}
