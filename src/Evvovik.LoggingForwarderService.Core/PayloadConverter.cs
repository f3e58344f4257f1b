using Evvovik.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using Thinktecture;

namespace Evvovik.LoggingForwarderService
{
  /// <summary>
  /// JSON converter for <see cref="IPayload"/>. A payload of at most the inline size is written into the JSON
  /// and read back as <see cref="BytesPayload"/>; a larger one is copied into a file of its own in the directory
  /// and read back as <see cref="FileSystemPayload"/> over that file.
  /// </summary>
  public class PayloadConverter : JsonConverter
  {
    private readonly IFileSystem _fileSystem;
    private readonly IDateTimeProvider _dateTimeProvider;
    private readonly string _dirPath;
    private readonly long _maxInlineSize;

    /// <summary>
    /// Initializes a new instance of the <see cref="PayloadConverter"/> class.
    /// </summary>
    /// <param name="fileSystem">The file system.</param>
    /// <param name="dateTimeProvider">The date time provider.</param>
    /// <param name="dirPath">The directory of the payload files.</param>
    /// <param name="maxInlineSize">The maximal size of a payload written into the JSON itself.</param>
    public PayloadConverter(IFileSystem fileSystem, IDateTimeProvider dateTimeProvider, string dirPath, long maxInlineSize)
    {
      if (fileSystem == null)
      {
        throw new ArgumentNullException(nameof(fileSystem));
      }

      if (dateTimeProvider == null)
      {
        throw new ArgumentNullException(nameof(dateTimeProvider));
      }

      if (dirPath == null)
      {
        throw new ArgumentNullException(nameof(dirPath));
      }

      _fileSystem = fileSystem;
      _dateTimeProvider = dateTimeProvider;
      _dirPath = dirPath;
      _maxInlineSize = maxInlineSize;
    }

    /// <inheritdoc />
    public override bool CanConvert(Type objectType)
    {
      return typeof(IPayload).IsAssignableFrom(objectType);
    }

    /// <inheritdoc />
    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
      var payload = (IPayload)value;
      var json = new JObject { ["MimeType"] = payload.MimeType };

      using (var content = payload.GetContent())
      {
        if (payload.Size <= _maxInlineSize)
        {
          var bytes = new MemoryStream();
          content.CopyTo(bytes);
          json["Content"] = bytes.ToArray();
        }
        else
        {
          var fileName = _dateTimeProvider.GetLocalTime().ToString("yyyyMMdd_hhmmss") + "_" + Guid.NewGuid().ToString("N") + ".bin";

          using (var file = _fileSystem.Open(Path.Combine(_dirPath, fileName), FileMode.CreateNew, FileAccess.Write, FileShare.None))
          {
            content.CopyTo(file.ToImplementation());
          }

          json["FileName"] = fileName;
          json["Size"] = payload.Size;
        }
      }

      json.WriteTo(writer);
    }

    /// <inheritdoc />
    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
      if (reader.TokenType == JsonToken.Null)
      {
        return null;
      }

      var json = JObject.Load(reader);
      var mimeType = (string)json["MimeType"];
      var content = json["Content"];

      if (content != null)
      {
        return new BytesPayload(mimeType, content.ToObject<byte[]>());
      }

      return new FileSystemPayload(_fileSystem, mimeType, Path.Combine(_dirPath, (string)json["FileName"]), (long)json["Size"]);
    }
  }
}
