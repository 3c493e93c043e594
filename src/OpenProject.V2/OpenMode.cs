namespace OpenProject.V2;

/// <summary>Actions when opening a project.</summary>
public enum OpenMode {
  /// <summary>
  /// Zero value, so an unset OpenMode field means Default.
  /// </summary>
  Default,

  NewWindow,

  Web,

  Innsikt,
}
