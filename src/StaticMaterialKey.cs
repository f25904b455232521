/*
 * Value-equality key pairing an atlas texture array with one of its layers.
 */
using Godot;

public readonly record struct StaticMaterialKey(TextureLayered AtlasTextureArray, int AtlasLayer);
