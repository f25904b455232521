using System.Text.Json.Serialization;

namespace PlantsVsZombies.Godot.Battle.Sandbox;

[JsonSerializable(typeof(SandboxScenario))]
internal partial class SandboxJsonContext : JsonSerializerContext { }
