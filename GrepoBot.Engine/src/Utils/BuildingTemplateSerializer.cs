using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using GrepoBot.Engine.Exceptions;
using GrepoBot.Lang;
using GrepoBot.Models.Bot;
using GrepoBot.Models.Enums;

namespace GrepoBot.Engine.Utils;

public static class BuildingTemplateSerializer
{
    public const string FILE_EXTENSION = ".gbtemplate";

    public const string FORMAT_ID = "grepobot.building-template";

    public const int CURRENT_FORMAT_VERSION = 1;

    private const int MAX_FILE_SIZE_BYTES = 64 * 1024;

    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };

    public static string Serialize(BuildingTemplate template)
    {
        var file = new BuildingTemplateFile
        {
            Format = FORMAT_ID,
            FormatVersion = CURRENT_FORMAT_VERSION,
            Name = template.Name,
            ExportedAt = DateTimeOffset.UtcNow,
            Buildings = template.BuildingLevels
                .Where(entry => entry.Value > 0)
                .ToDictionary(entry => entry.Key.ToString(), entry => entry.Value)
        };

        return JsonSerializer.Serialize(file, _jsonOptions);
    }

    public static BuildingTemplate Deserialize(string json)
    {
        BuildingTemplateFile? file;
        
        try
        {
            file = JsonSerializer.Deserialize<BuildingTemplateFile>(json, _jsonOptions);
        }
        catch (JsonException exception)
        {
            throw new TemplateFormatException(Resources.BuildingTemplate_Import_Error_InvalidFile, exception);
        }

        if (file is null || !string.Equals(file.Format, FORMAT_ID, StringComparison.Ordinal))
            throw new TemplateFormatException(Resources.BuildingTemplate_Import_Error_InvalidFile);

        if (file.FormatVersion < 1 || file.FormatVersion > CURRENT_FORMAT_VERSION)
            throw new TemplateFormatException(string.Format(Resources.BuildingTemplate_Import_Error_UnsupportedVersion, file.FormatVersion));

        return new BuildingTemplate
        {
            Name = BuildingTemplate.NormalizeName(file.Name),
            BuildingLevels = ParseBuildingLevels(file.Buildings)
        };
    }

    public static async Task<BuildingTemplate> ReadAsync(Stream source, CancellationToken ct = default)
    {
        var json = await ReadLimitedTextAsync(source, ct);
        return Deserialize(json);
    }

    public static async Task WriteAsync(BuildingTemplate template, Stream destination, CancellationToken ct = default)
    {
        var bytes = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(Serialize(template));
        await destination.WriteAsync(bytes, ct);
        await destination.FlushAsync(ct);
    }

    private static Dictionary<BuildingType, int> ParseBuildingLevels(Dictionary<string, int>? buildings)
    {
        var result = new Dictionary<BuildingType, int>();
        if (buildings is null)
            return result;
        
        foreach (var (key, value) in buildings)
        {
            if (!Enum.TryParse<BuildingType>(key, ignoreCase: true, out var type) ||
                !string.Equals(type.ToString(), key, StringComparison.OrdinalIgnoreCase))
                throw new TemplateFormatException(string.Format(Resources.BuildingTemplate_Import_Error_UnknownBuilding, key));

            result[type] = value;
        }

        return result;
    }
    
    private static async Task<string> ReadLimitedTextAsync(Stream source, CancellationToken ct)
    {
        using var buffer = new MemoryStream();
        var chunk = new byte[8 * 1024];
        int bytesRead;
        
        while ((bytesRead = await source.ReadAsync(chunk, ct)) > 0)
        {
            if (buffer.Length + bytesRead > MAX_FILE_SIZE_BYTES)
                throw new TemplateFormatException(Resources.BuildingTemplate_Import_Error_InvalidFile);
            
            buffer.Write(chunk, 0, bytesRead);
        }

        buffer.Position = 0;
        using var reader = new StreamReader(buffer, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return await reader.ReadToEndAsync(ct);
    }

    private sealed class BuildingTemplateFile
    {
        [JsonPropertyName("format")] 
        public string Format { get; init; } = null!;
        
        [JsonPropertyName("formatVersion")] 
        public int FormatVersion { get; init; }
        
        [JsonPropertyName("name")] 
        public string Name { get; init; } = null!;
        
        [JsonPropertyName("exportedAt")] 
        public DateTimeOffset? ExportedAt { get; init; }
        
        [JsonPropertyName("buildings")] 
        public Dictionary<string, int> Buildings { get; init; } = null!;
    }
}
