// Stand-in for the host CAD program's OBJ import: reads the file's vertices and faces into a mesh
// of the document.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using Rhino.Geometry;

namespace Rhino.FileIO
{
  public class FileReadOptions
  {
    public bool ImportMode { get; set; }
    public bool BatchMode { get; set; }
    public bool UseScaleGeometry { get; set; }
    public bool ScaleGeometry { get; set; }
  }

  public class FileObjReadOptions
  {
    public FileObjReadOptions(FileReadOptions readOptions)
    {
    }

    public bool MapYtoZ { get; set; }
  }

  public static class FileObj
  {
    /// <summary>Adds the file's mesh to the document; false when the file can't be read.</summary>
    public static bool Read(string filename, RhinoDoc doc, FileObjReadOptions options)
    {
      var mesh = new Mesh();
      try
      {
        foreach (var line in File.ReadLines(filename))
        {
          var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
          if (parts.FirstOrDefault() == "v")
          {
            var c = parts.Skip(1).Select(p => float.Parse(p, CultureInfo.InvariantCulture)).ToArray();
            mesh.Vertices.Add(options.MapYtoZ ? new Vector3(c[0], -c[2], c[1]) : new Vector3(c[0], c[1], c[2]));
          }
          else if (parts.FirstOrDefault() == "f")
          {
            mesh.Faces.Add(parts.Skip(1).Select(p => int.Parse(p.Split('/')[0]) - 1).ToArray());
          }
        }
      }
      catch (Exception)
      {
        return false;
      }

      doc.Objects.Add(mesh);
      RhinoApp.WriteLine(string.Format("{0}: a mesh with {1} vertices and {2} faces", Path.GetFileName(filename), mesh.Vertices.Count, mesh.Faces.Count));
      return true;
    }
  }
}
