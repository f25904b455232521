using Godot;

public class TowerDefenseEnum
{




	/// <summary>
	/// 4294967295 is 2^32 - 1, all 32 bits set, so a mask of every collision flag; it needs long
	/// because it exceeds int.MaxValue.
	/// </summary>
	public const long CHARACTER_COLLISION_FLAGS_MAX = 4294967295;
	/// <summary>
	/// Bit flags meant to be combined with | and tested with &amp;, so each new member must take an
	/// unused power of two.
	/// </summary>
	public enum ARMOR_METHOD_FLAGS		// 被ダメージフラグ
	{
		/// <summary>
		/// NOONE is bit 0, not zero, so a value with no bits set does not equal NOONE.
		/// </summary>
		NOONE = 1 << 0,
		BODY = 1 << 1,		// 本体ダメージ可能
		SHIELD = 1 << 2,		// 盾ダメージ可能
		HELM = 1 << 3,		// ヘルムダメージ可能
		METALLIC = 1 << 4,		// 金属部分

		INVINCIBLE = 1 << 5,		// 無敵 投射物は通過する、投射物エフェクトを発生させる
		DAMAGEABLE = 1 << 6,		// ダメージを受ける
		DROPABLE = 1 << 7,		// ドロップ品を発生できる
		PASSDAMAGE = 1 << 8,		// ダメージを通過させる
		ABSORBOVERFLOW = 1 << 9,		// ダメージの超過分を吸収する
		CANT_PENETRATE = 1 << 10,		// 貫通できない
		HEAD_COVER = 1 << 11,		// 頭装甲
		BURST_WHEEL = 1 << 12,		// タイヤ爆発
		BLOCK_PROJECTILE_EFFECTS = 1 << 13,		// トドロキリン用の装甲
	}
	public enum CHARACTER_BUFF_FLAGS		// 状態異常
	{
		ICESPEEDDOWN = 1 << 0,
		FROZEN = 1 << 1,
		BUTTER = 1 << 2,
		HYPNOSES = 1 << 3,
		REDHEAT = 1 << 4,
		DIZZINESS = 1 << 5,
		POISONING = 1 << 6,
		GARLIC = 1 << 7,
		SLEEP = 1 << 8,
		BLOW = 1 << 9,
		CHERRY = 1 << 10,
		SQUID = 1 << 11,
		EMP = 1 << 12,
		MAGICIMMOBILIZE = 1 << 13,		// 魔術固定
		FEAR = 1 << 14,		// 恐怖

		/// <summary>
		/// ~0 is -1 as an int, setting every bit, so ALL also covers any flag added after FEAR.
		/// </summary>
		ALL = ~0b0,
	}
	public enum CHARACTER_CAMP		// キャラクターの陣営
	{
		/// <summary>
		/// NOONE sits at -1 so PLANT starts at 0 and ALL follows as 2.
		/// </summary>
		NOONE = -1,
		PLANT = 0,
		ZOMBIE,
		ALL,
		FRIENDLY = PLANT,		// the player's side
		FOE = ZOMBIE,
		ENEMY = PLANT,		// the zombies' enemy: a zombie in this camp is hypnotised
	}
	public enum CHARACTER_COLLISION_FLAGS	// 衝突の判定フラグ
	{
		GROUND_CHARACTRE = 1 << 0,
		OFF_GROUND_CHARACTRE = 1 << 1,
		DYING_CHARACTER = 1 << 2,
		GRIDITEM = 1 << 3,
		UNDER_GROUND = 1 << 4,
		UNDER_WATER = 1 << 5,
	}
	public enum CHARACTER_HEIGHT		// キャラクターの高さ
	{
		/// <summary>
		/// Values rise with height, 0 to 3; inserting a member renumbers the ones after it.
		/// </summary>
		GROUND = 0,
		LOW,
		NORMAL,
		TALL,
		HOLLOW = GROUND,		// nothing stands up yet to block or be hit high
	}
	public enum CHARACTER_PHYSIQUE_TYPE     // 体格タイプ
	{
		NUT = 1 << 0,		// ナッツ類
		POT = 1 << 1,		// 鉄鍋
		LILYPAD = 1 << 2,		// ハス
		COFFEE = 1 << 3,		// コーヒー
		SPIKE = 1 << 4,		// トゲ
		VASE = 1 << 5,		// 花瓶
		LIGHT = 1 << 6,		// ランプ
		JALAPENO = 1 << 7,		// ハラペーニョ
		CAT = 1 << 8,		// 黒猫、オレンジ猫
		NO_POT_REPLACE = 1 << 9,     // 鉄鍋を被らず鉄鍋が被ればそのような形になるもの
		CANT_PENETRATE = 1 << 10,    // 防御効果
		MACHINE = 1 << 11,    // Dr.ザンボニーのロボット風味
		MAGIC = 1 << 12,    // 魔術
		MELON = 1 << 13,    // スイカ
		PLANTERN = 1 << 14,    // ランタン
		FOOTBALL = 1 << 15,    // アメフト
	}
	public enum DROP_ITEM_CATEGORY     // ドロップアイテムの種類
	{
		NOONE = -1,
		SUN = 0,
		COIN,
		SPECIAL,
	}
	public enum ELEMENT_SYSTEM		// 属性システム
	{
		ICE = 1 << 0,      // 氷
		FIRE = 1 << 1,      // 炎
		DAY = 1 << 2,      // 昼
		NIGHT = 1 << 3,      // 夜
	}
	/// <summary>
	/// Backed by byte, so members must stay within 0 to 255.
	/// </summary>
	public enum EXPLOSION_DAMAGE_KIND : byte	// 爆発時のダメージの種類
	{
		OTHER = 0,     // 爆炭、塩、どっかーん
		BOMB,         // ボム
		JALA,         // ジャラペーニョ
		MINE,         // ポテトマイン
	}

	public enum GAMEMODE			// ゲームモード
	{
		TOWERDEFENSE = 0,
		HAMMER,
	}
	public enum LAYER_GROUNDITEM    // グリッド上でのアイテムの描画の順番（左が下になる）
	{
		DEFAULT = 0,
		GROUNDITEM,
		PLANT_UNDER,
		PLANT_BACK,
		PLANT,
		PLANT_FRONT,
		PLANT_AIR,
		ZOMBIE,
		DAMAGEPART,
		PROJECTILE,
		EFFECT,
		/// <summary>
		/// MAX is pinned at 15 while EFFECT is 10; new layers inserted before MAX must stay below
		/// 15 and shift every later value.
		/// </summary>
		MAX = 15,
	}
	public enum LEVEL_FINISH_METHOD		//レベルクリア方法
	{
		WAVE = 0,
		VASE,
		IZM,
		QUIZ,
		IZM2,
		EMPTY,
	}
	public enum LEVEL_REWARDTYPE		// レベル報酬の種類
	{
		NOONE = 0,
		PACKET,
		COLLECTABLE,
		COIN,
		TROPHY,
	}
	public enum LEVEL_SEEDBANK_METHOD		//種バンク（草花シーズ）生成方法
	{
		NOONE = 0,
		CHOOSE,			//選んで使う
		PRESET,			//あらかじめステージに用意
		CONVEYOR,			//ベルトコンベアからランダム生成
		RAIN,				//雨から降ってくる
	}
	public enum PACKET_TYPE         // パケット（シード袋）の種類
	{
		NOONE = -1,
		WHITE = 0,
		GOLD,
		DIAMOND,
		COLOUR,
		STAR,
		ORIGINAL,
		ZOMBIE,
		COVER,
		GRAY,
	}
	public enum PLANTGRIDTYPE			// 植物植えられる場所の種類
	{
		/// <summary>
		/// ALL is -1 and SOIL is pinned at 1, so GROUND is 2 and the following members count up
		/// from there.
		/// </summary>
		ALL = -1,
		NOONE = 0,
		SOIL = 1,
		GROUND,
		WATER,
		AIR,
		LILYPAD,
		POT,
		SURROUND,
		GRAVESTONE,
		CRATER,
		BRICK,
		ICECAP,
		PLANT,
	}
	// Int constants: instance.physiqueTypeFlags is an int mask of CHARACTER_PHYSIQUE_TYPE bits.
	public static class PHYSIQUE_TYPE_FLAGS { public const int WHEEL = (int)CHARACTER_PHYSIQUE_TYPE.SPIKE; }	// pops wheels
	// Compared with instance.height, which is a CHARACTER_HEIGHT.
	public static class PLANT_HEIGHT { public const CHARACTER_HEIGHT TALL = CHARACTER_HEIGHT.TALL; }
	public enum PLANT_HURT_TYPE		// the maskFlags a plant's attack reaches (CHARACTER_COLLISION_FLAGS bits)
	{
		GROUND = 1 << 0,
		ALL = 1 << 0 | 1 << 1,		// ground and off-ground
	}
	public enum PROJECTILE_DAMAGE_FLAG		// ダメージのフラグ（ダメージ箇所指定 1の場合は盾指定 2の場合は本体指定）
	{
		HITSHIELD = 1 << 0,
		HITBODY = 1 << 1,
		FIRE = 1 << 2,     // 炎
		HITHEAD_COVER = 1 << 3,			// 頭装甲 あたる
		DIRECT_BODY = 1 << 4,			// 直接本体
		SUPPRESS_DEATHRATTLES = 1 << 5,			// 死亡時の効果を発動させない
		MAGIC = 1 << 6,			// 魔法
		ICE = 1 << 7,			// 氷
	}
	public enum PROJECTILE_FIRE_METHOD_FLAG
	{
		SHOOTER = 1 << 0,     // 遠くに飛ぶ
		CATAPULT = 1 << 1,		// 真上に飛ぶ
		PENETRATE = 1 << 2,		// 貫通
		BACK = 1 << 3,		// 逆転
		ROLLING = 1 << 4,		// 転がり
		TRACK = 1 << 5,		// 追跡
		IGNORE_SHIELD_ARMOR = 1 << 6,		// 盾装甲無視
	}
	public enum RANGE_TYPE     // アイテムの効果範囲（演出は置いておいて）
	{
		NOONE = 0,
		AREA,
		ROW,
		ENEMY,
	}
	public enum SUN_MOVING_METHOD		// 太陽の動き方
	{
		LAND = 0,
		GRAVITY,
		MOVING,
	}
	public enum TARGET_NEAR_METHOD		// ターゲット検索方法
	{
		DEFAULT = 0,
		POSITION,
	}
	public enum VASE_TYPE			// 花瓶の種類
	{
		NORMAL = 0,
		PLANT,
		ZOMBIE,
	}
	public enum ZOMBIE_CHARACTER_MASK		// maskFlags bits of a zombie
	{
		GROND = 1 << 0,
	}
	public enum ZOMBIE_PHYSIQUE			// キャラクターの体格
	{
		NOONE = 0,
		SMALL,
		NORMAL,
		MID,
		HUGE,
		CAR,
		BOSS,
		GIANT = HUGE,		// giants are HUGE up to, not including, CAR
		DEPARTED_GIANT = CAR,
	}
}
