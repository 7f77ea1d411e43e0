using System.Text.Json.Serialization;

namespace ReadCI.Core.Update;

// Context de serializare generat la compilare.
[JsonSerializable(typeof(UpdateInfo))]
internal sealed partial class UpdateJson : JsonSerializerContext;
