using System.Net.Http;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using EvriTro.Models;
using EvriTro.Services;
using ReactiveUI;
using Serilog;

namespace EvriTro.ViewModels;

/// <summary>
/// Explicit ascending values keep None lowest and Verse highest under numeric comparison.
/// </summary>
public enum VerseStep
{
    None = 0,
    SubVerse = 1,
    Verse = 2,
}
