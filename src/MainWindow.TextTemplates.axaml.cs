using System;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using System.Text.Json;
using Avalonia.Controls;
using Microsoft.Win32;
using NuGet.Configuration;
using NuGet.Common;
using NuGet.Protocol.Core.Types;
using NuGet.Protocol;
using NuGet.Versioning;
using NuGet.Packaging;
using System.Security.Principal;
using static ElneRel.MainWindow;
using System.Collections.Concurrent;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia;
using NuGet.Packaging.Core;
using System.Net.NetworkInformation;
using NuGet.Frameworks;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Threading;
using Avalonia.Styling;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml.MarkupExtensions;



namespace ElneRel;

public partial class MainWindow : Window
{
    private static readonly IDataTemplate PackageNameTemplate = CreateTextTemplate("Name");

    private static readonly IDataTemplate PackageVersionTemplate = CreateTextTemplate("Version");

    private static IDataTemplate CreateTextTemplate(string propertyPath)
    {
        // The item argument is ignored; every use builds a fresh TextBlock.
        return new FuncDataTemplate<object>((_, _) =>
        {
            var text = new TextBlock
            {
                FontWeight = FontWeight.Medium
            };
            // Resolved against whatever item is the DataContext, so any object exposing this
            // property works.
            text.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding(propertyPath));
            // Looked up by key at runtime rather than read once, so the text colour follows theme
            // or resource changes after the control is built.
            text.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("ElvatiaSlate800Brush"));
            return text;
        });
    }
}
