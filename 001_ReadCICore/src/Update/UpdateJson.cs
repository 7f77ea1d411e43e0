using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace ReadCI.Core.Update;

[JsonSerializable(typeof(UpdateInfo))]
internal sealed partial class UpdateJson : JsonSerializerContext
{
}
