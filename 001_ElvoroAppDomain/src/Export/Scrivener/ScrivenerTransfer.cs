namespace Elvoro.AppDomain.Export.Scrivener;

/// <summary>Scrivener XML document body.</summary>
public sealed record ScrivenerTransferDocument(string RelativePath, byte[] Content);

/// <summary>Copied source image.</summary>
public sealed record ScrivenerTransferImage(string RelativePath, string SourcePath);

/// <summary>Complete Scrivener generation plan.</summary>
public sealed record ScrivenerTransferPlan(
   IReadOnlyList<string> Directories,
   IReadOnlyList<ScrivenerTransferDocument> Documents,
   IReadOnlyList<ScrivenerTransferImage> Images);

/// <summary>Captured project document material for Scrivener.</summary>
internal sealed record ScrivenerSceneDocumentSnapshot(string RelativePath, ExportSceneSnapshot Scene);
