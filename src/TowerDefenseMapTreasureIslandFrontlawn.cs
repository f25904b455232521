using System;
using System.Runtime.CompilerServices;
using Godot;
using Godot.Collections;
using Array = System.Array;

public partial class TowerDefenseMapTreasureIslandFrontlawn : TowerDefenseMap { }
