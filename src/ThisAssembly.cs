/*
 * Exposes build metadata for the assembly as constants and read-only fields: configuration,
 * version strings, names, source commit identifier, commit timestamps and release flags. Warnings
 * are disabled for the whole file.
 */
#pragma warning disable

/// <summary>
/// Provides information relative to this assembly.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.7.115.8147")]
[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
internal static class ThisAssembly
{
	/// <summary>
	/// These are declared const, so each use is replaced by the literal value where it is
	/// referenced.
	/// </summary>
	internal const string AssemblyConfiguration = "Release";
	internal const string AssemblyFileVersion = "1.0.128.63319";
	internal const string AssemblyInformationalVersion = "1.0.128+f7577a3052";
	internal const string AssemblyName = "Resto.Front.Api.ZenbeNo";
	internal const string AssemblyTitle = "Resto.Front.Api.ZenbeNo";
	internal const string AssemblyVersion = "1.0.0.0";
	internal const string GitCommitId = "f7577a30520c517fcd9f60dfe30ef4c9808ca39f";
	internal const bool IsPrerelease = false;
	internal const bool IsPublicRelease = true;
	internal const string RootNamespace = "Resto.Front.Api.ZenbeNo";

	/// <summary>
	/// The commit date from git for the source this assembly was built from.
	/// </summary>
	internal static readonly global::System.DateTime GitCommitAuthorDate = new global::System.DateTime(639155506450000000L, global::System.DateTimeKind.Utc);
	/// <summary>
	/// Stored as UTC ticks; both timestamps are built from the same tick count.
	/// </summary>
	internal static readonly global::System.DateTime GitCommitDate = new global::System.DateTime(639155506450000000L, global::System.DateTimeKind.Utc);
}
