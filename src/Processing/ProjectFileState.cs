namespace DiskScan.Processing;

/// <summary>How the project file stands: missing, read, unreadable, or set aside by a new project.</summary>
public enum ProjectFileState { Missing, Read, Unreadable, SetAside }
