using System;
namespace ElneRel.Services;

/// <summary>
/// Provides environment selection via environment variable:
/// - ELVATIA_INSTALLER_TEST_ENVIRONMENT=1 enables Test endpoints
///   (otherwise defaults to Production).
/// </summary>
public static class EnvironmentProfiles
{
    /// <summary>
    /// Any non-empty value selects Test, including "0" or "false"; only an unset or empty variable
    /// gives Production.
    /// </summary>
    public static bool IsTestEnvironment => 
        !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ELVATIA_INSTALLER_TEST_ENVIRONMENT"));

    /// <summary>
    /// Test is marked not secure while Production is secure; Insecure is the negation for callers
    /// that need the inverse flag.
    /// </summary>
    public static readonly EnvironmentDetails Test = new(
        SourceUrl: "https://software-test.vendor.example/v3/index.json",
        InstallerUrl: "https://software-test.vendor.example/static/install-choco-elvatia-test.cmd",
        Secure: false
    );

    public static readonly EnvironmentDetails Production = new(
        SourceUrl: "https://pkgcdn.vendor.example:8765/v3/index.json",
        InstallerUrl: "https://pkgcdn.vendor.example:8765/static/install-choco-elvatia.cmd",
        Secure: true
    );

    /// <summary>
    /// Gets the active environment based on the ELVATIA_INSTALLER_TEST_ENVIRONMENT environment variable.
    /// </summary>
    public static EnvironmentDetails Current => IsTestEnvironment ? Test : Production;

}

/// <summary>
/// Package source and installer endpoints of an environment
/// </summary>
public record EnvironmentDetails(
    string SourceUrl,
    string InstallerUrl,
    bool Secure
)
{
    /// <summary>
    /// Derived from Secure, so it can never disagree with it.
    /// </summary>
    public bool Insecure => !Secure;
}

/// <summary>
/// Configuration for different operation modes
/// </summary>
public record ModeConfiguration(
    string Name,
    string[] AdditionalTags
)
{
    /// <summary>
    /// The tag arrays are shared static instances; changing an element changes it for every user of
    /// this configuration.
    /// </summary>
    public static readonly ModeConfiguration Demo = new(
        Name: "Demo",
        AdditionalTags: new[] { "mode:demo" }
    );

    public static readonly ModeConfiguration Normal = new(
        Name: "Normal",
        AdditionalTags: new[] { "mode:normal" }
    );

    public static readonly ModeConfiguration Advanced = new(
        Name: "Advanced",
        AdditionalTags: new[] { "mode:advanced" }
    );

    /// <summary>
    /// Order here is Demo, Normal, Advanced, and this is the order any list built from it will
    /// show.
    /// </summary>
    public static readonly ModeConfiguration[] All = { Demo, Normal, Advanced };
}

/// <summary>
/// Configuration for different release branches
/// </summary>
public record BranchConfiguration(
    string Name,
    string TargetPackages,
    string[] TargetTags
)
{
    public static readonly BranchConfiguration Release = new(
        Name: "Release",
        TargetPackages: "elvatia-release-meta",
        TargetTags: new[] { "branch:release", "elvatia-metapackage" }
    );

    public static readonly BranchConfiguration ReleaseBeta = new(
        Name: "Release-Beta",
        TargetPackages: "elvatia-release-beta-meta",
        TargetTags: new[] { "branch:release-beta", "elvatia-metapackage" }
    );

    public static readonly BranchConfiguration Development = new(
        Name: "Development",
        TargetPackages: "elvatia-dev-meta",
        TargetTags: new[] { "branch:development", "elvatia-metapackage" }
    );

    /// <summary>
    /// Every branch also carries the shared "elvatia-metapackage" tag, so a search on that tag alone
    /// matches all three branches.
    /// </summary>
    public static readonly BranchConfiguration[] All = { Release, ReleaseBeta, Development };
}
