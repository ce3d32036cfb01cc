using Rhino;
using Rhino.Geometry;
using Rhino.PlugIns;

namespace ObjectCaptureFromPhotos
{
  ///<summary>
  /// <para>Every RhinoCommon .rhp assembly must have one and only one PlugIn-derived
  /// class. DO NOT create instances of this class yourself. It is the
  /// responsibility of Rhino to create an instance of this class.</para>
  ///</summary>
  public class ObjectCaptureFromPhotosPlugin : Rhino.PlugIns.PlugIn
  {
    public ObjectCaptureFromPhotosPlugin()
    {
      // Rhino constructs this class once per session, so Instance is set by that single
      // construction and stays null until then.
      Instance = this;
    }

    ///<summary>Gets the only instance of the ObjectCaptureFromPhotosPlugin plug-in.</summary>
    public static ObjectCaptureFromPhotosPlugin Instance
    {
      get; private set;
    }
  }
}
