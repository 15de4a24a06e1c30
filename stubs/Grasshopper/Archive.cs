// Stand-in for Grasshopper's GH_IO archive and its Rhino plug-in object (no registry serves
// Grasshopper). The archive is a plain XML file of the document's objects and wires.
using System.Drawing;
using System.Xml.Linq;
using Grasshopper.Kernel;

namespace GH_IO.Serialization
{
    public sealed class GH_Archive
    {
        const string RootName = "Archive";
        readonly XElement _root = new(RootName);

        public bool AppendObject(GH_Document document, string name)
        {
            var definition = new XElement("Definition", new XAttribute("name", name));
            foreach (var obj in document.Objects.Cast<GH_DocumentObject>())
            {
                var pivot = obj.Attributes?.Pivot ?? PointF.Empty;
                definition.Add(new XElement("Object",
                    new XAttribute("id", obj.InstanceGuid), new XAttribute("type", obj.GetType().Name),
                    new XAttribute("name", obj.Name), new XAttribute("x", pivot.X), new XAttribute("y", pivot.Y)));
                foreach (var input in obj.Inputs)
                    foreach (var source in input.Sources.Cast<Param>())
                        definition.Add(new XElement("Wire",
                            new XAttribute("from", $"{source.Owner.InstanceGuid}:{source.Name}"),
                            new XAttribute("to", $"{obj.InstanceGuid}:{input.Name}")));
            }
            _root.Add(definition);
            return true;
        }

        /// <summary>No backup is kept here.</summary>
        public bool WriteToFile(string path, bool overwrite, bool createBackup)
        {
            if (!overwrite && File.Exists(path)) return false;
            _root.Save(path);
            return true;
        }

        internal static bool IsArchive(string path)
        {
            try { return XDocument.Load(path).Root?.Name == RootName; }
            catch (Exception) { return false; }
        }
    }
}

namespace Grasshopper.Plugin
{
    using GH_IO.Serialization;

    /// <summary>Grasshopper as a Rhino plug-in; Rhino hands out its scripting object.</summary>
    public sealed class GrasshopperPlugIn : Rhino.PlugIns.PlugIn
    {
        readonly GH_RhinoScriptInterface _script = new();

        public override object? GetPlugInObject() => _script;
    }

    public sealed class GH_RhinoScriptInterface
    {
        /// <summary>True when the file reads back as a Grasshopper archive.</summary>
        public bool OpenDocument(string filename) => GH_Archive.IsArchive(filename);

        /// <summary>No Grasshopper window is drawn here.</summary>
        public void ShowEditor() { }
    }
}
