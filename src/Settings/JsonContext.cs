using System.Collections.Generic;
using System.Text.Json.Serialization;
using Avalonia.Controls;
using Avalonia.Media;
using EvriTro.Models;
using EvriTro.ViewModels;

namespace EvriTro.Settings;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(WindowLayouts))]
[JsonSerializable(typeof(WindowLayouts.Layout))]
[JsonSerializable(typeof(ProfileSettings))]
[JsonSerializable(typeof(ProfileSet))]
[JsonSerializable(typeof(ProfileEntry))]
[JsonSerializable(typeof(List<ProfileEntry>))]
[JsonSerializable(typeof(AppSettings))]
[JsonSerializable(typeof(DocumentsSettings))]
[JsonSerializable(typeof(PromptDocumentItem))]
[JsonSerializable(typeof(BibleDocument))]
[JsonSerializable(typeof(HymnDocument))]
[JsonSerializable(typeof(GospelSongDocument))]
[JsonSerializable(typeof(MemoDocument))]
[JsonSerializable(typeof(List<PromptDocumentItem>))]
[JsonSerializable(typeof(List<BibleVerseKey>))]
[JsonSerializable(typeof(List<int>))]
[JsonSerializable(typeof(List<string>))]
internal partial class JsonContext : JsonSerializerContext;
