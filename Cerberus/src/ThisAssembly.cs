using System;

#pragma warning disable

[System.CodeDom.Compiler.GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.9.50.28654")]
[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
internal static partial class ThisAssembly
{
    internal const string AssemblyConfiguration = "Release";
    internal const string AssemblyFileVersion = "0.1.515.14055";
    internal const string AssemblyInformationalVersion = "0.1.515+36e7aa578c";
    internal const string AssemblyName = "Cerberus";
    internal const string AssemblyTitle = "Cerberus";
    internal const string AssemblyVersion = "0.1.515.14055";
    internal const string GitCommitId = "36e7aa578c153eec5d369fe591d8f7c9e5a067a9";
    internal const bool IsPrerelease = false;
    internal const bool IsPublicRelease = false;
    internal const string RootNamespace = "Cerberus";
    internal static readonly System.DateTime GitCommitAuthorDate = new System.DateTime(639292356960000000L, System.DateTimeKind.Utc);
    internal static readonly System.DateTime GitCommitDate = new System.DateTime(639292356960000000L, System.DateTimeKind.Utc);
}
