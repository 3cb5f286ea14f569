/*
 * Records describing a release: game files with sizes and SHA-256 hashes, connection settings, an
 * optional launcher package, rules for removing obsolete files by path or prefix, and paths to
 * preserve.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace TelleMex.Core;

public sealed record ReleaseManifest(int Schema,string Version,string MinimumLauncherVersion,string Executable,string ServerHost,int LoginPort,int GamePort,int Protocol,List<ReleaseFile> Files,LauncherPackage? LauncherUpdate=null,List<ObsoleteRule>? Obsolete=null,List<string>? Preserve=null);
public sealed record ReleaseFile(string Path,long Size,string Sha256);
public sealed record LauncherPackage(string Path,long Size,string Sha256);
public sealed record ObsoleteRule(string? Path=null,string? Prefix=null,string? Requires=null);
