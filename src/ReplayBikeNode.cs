using UnityEngine;

/// <summary>
/// Draws a bike and rider from replay frames: one BikeSprite per skin part under spriteParent, all
/// sharing spriteMaterial (the skin atlas, with the number plate painted in). The head is not
/// recorded; it follows the torso through HeadAnimation. Wheels turn by their recorded spin.
/// </summary>
public class ReplayBikeNode : BikeNode
{
	public class Arm
	{
		public float upperArmScale = 1f;
	}

	/// <summary>Size of the skin atlas texture the parts' rects refer to.</summary>
	private const int atlasSize = 512;
	/// <summary>Distance from the torso's centre to the shoulder, along the torso.</summary>
	protected const float shoulderOffset = 0.3f;

	/// <summary>Back to front; the left limbs are behind the bike, the right ones in front.</summary>
	private static readonly BikePart[] drawOrder = {
		BikePart.LeftFoot, BikePart.LeftLeg, BikePart.LeftHand, BikePart.LeftShoulder,
		BikePart.RearSuspension, BikePart.RearWheel, BikePart.FrontWheel, BikePart.Bike,
		BikePart.FrontSuspension, BikePart.FrontSuspensionCover, BikePart.Body, BikePart.Head,
		BikePart.RightLeg, BikePart.RightFoot, BikePart.RightShoulder, BikePart.RightHand };

	public Transform spriteParent { get; private set; }
	public Arm rightArm = new Arm();
	public float rearWheelAngle;
	public float frontWheelAngle;
	public BikeSkin skin { get; private set; }

	protected readonly BikeSprite[] sprites = new BikeSprite[16];
	private readonly bool sharesMaterial;

	/// <summary>
	/// With a player node, the player's material (already carrying the plate) is shared, for
	/// replays of the player's own run.
	/// </summary>
	public ReplayBikeNode(Transform parent, BikeSkin skin, bool showRider, PlayerBikeNode playerNode = null)
	{
		spriteParent = new GameObject("Bike Sprites").transform;
		spriteParent.parent = parent;
		spriteParent.localPosition = Vector3.zero;
		spriteParent.localRotation = Quaternion.identity;
		spriteParent.localScale = Vector3.one;
		if (playerNode != null)
		{
			spriteMaterial = playerNode.spriteMaterial;
			sharesMaterial = true;
		}
		LoadSkin(skin ?? (playerNode != null ? playerNode.skin : null), showRider);
	}

	public BikeSprite this[BikePart part]
	{
		get { return sprites[(int)part]; }
	}

	public BikeSprite GetSprite(BikePart part)
	{
		return sprites[(int)part];
	}

	/// <summary>
	/// Replaces every sprite with the parts of the skin; rider parts only with showRider.
	/// </summary>
	public void LoadSkin(BikeSkin skin, bool showRider)
	{
		this.skin = skin ?? new BikeSkin(Bike.defaultClass, 0, null);
		for (int i = 0; i < sprites.Length; i++)
		{
			if (sprites[i] != null)
			{
				Object.Destroy(sprites[i].sprite.gameObject);
				sprites[i] = null;
			}
		}
		if (!sharesMaterial)
		{
			spriteMaterial = new Material(Shader.Find("Drasania/Alpha Blend No Depth Test"));
			spriteMaterial.mainTexture = new Texture2D(atlasSize, atlasSize);
		}
		for (int i = 0; i < drawOrder.Length; i++)
		{
			BikePart part = drawOrder[i];
			BikeSkinPart skinPart = this.skin.GetSkinPart(part);
			if (skinPart != null && skinPart.isEnabled && (showRider || !BikeSkin.IsRiderPart(part)))
			{
				sprites[(int)part] = new BikeSprite(part, skinPart, spriteParent, spriteMaterial);
			}
		}
		headAnimation = this.skin.head != null ? new HeadAnimation(this.skin.head) : null;

		MutableDictionary settings = this.skin.LoadSettingsDictionaryForBikeFrame();
		BikeSprite frame = sprites[(int)BikePart.Bike];
		CreateRocket(frame != null ? frame.spriteTransform : spriteParent, settings);
		if (!sharesMaterial && frame != null)
		{
			Rect r = frame.skinPart.atlasRect;
			MutableDictionary plate = (MutableDictionary)settings["plate"];
			Vector2? offset = plate == null ? (Vector2?)null : new Vector2(plate["x"].WithDefault(0f), plate["y"].WithDefault(0f));
			AddPlate(new Rect(r.x / atlasSize, r.y / atlasSize, r.width / atlasSize, r.height / atlasSize), this.skin.numberPlateText, offset, plate == null ? 1f : plate["scale"].WithDefault(1f));
		}
		else
		{
			platePaintedOnBike = true;
		}
	}

	/// <summary>
	/// Poses the parts for the frame and turns the wheels by their spin over this frame's time.
	/// </summary>
	public void UpdateGraphics(BikePhysFrame frame)
	{
		rearWheelAngle -= frame.rearWheel.angVel * Time.deltaTime;
		frontWheelAngle -= frame.frontWheel.angVel * Time.deltaTime;
		Pose(frame);
	}

	/// <summary>
	/// Puts every sprite where the frame has it, in the node's space.
	/// </summary>
	public void Pose(BikePhysFrame f)
	{
		SetPose(BikePart.Bike, f.frame);
		SetPose(BikePart.Body, f.torso);
		SetPose(BikePart.LeftHand, f.leftLowerArm);
		SetPose(BikePart.LeftShoulder, f.leftUpperArm);
		SetPose(BikePart.LeftFoot, f.leftCalf);
		SetPose(BikePart.LeftLeg, f.leftThigh);
		SetPose(BikePart.RightHand, f.rightLowerArm);
		SetPose(BikePart.RightShoulder, f.rightUpperArm);
		SetPose(BikePart.RightFoot, f.rightCalf);
		SetPose(BikePart.RightLeg, f.rightThigh);
		SetPose(BikePart.RearWheel, f.rearWheel.x, f.rearWheel.y, rearWheelAngle);
		SetPose(BikePart.FrontWheel, f.frontWheel.x, f.frontWheel.y, frontWheelAngle);
		SetPose(BikePart.RearSuspension, f.rearWheel.x, f.rearWheel.y, f.rearWheel.suspensionRot);
		SetPose(BikePart.FrontSuspension, f.frontWheel.x, f.frontWheel.y, f.frontWheel.suspensionRot);
		SetPose(BikePart.FrontSuspensionCover, f.frontWheel.x, f.frontWheel.y, f.frontWheel.suspensionRot);

		rightArm.upperArmScale = f.arm.upperArmScale > 0f ? f.arm.upperArmScale : 1f;
		BikeSprite upperArm = sprites[(int)BikePart.RightShoulder];
		if (upperArm != null)
		{
			upperArm.spriteTransform.localScale = new Vector3(rightArm.upperArmScale, 1f, 1f);
		}

		if (headAnimation != null)
		{
			// The head keeps its own angle to the horizon and turns about the shoulder.
			headAnimation.Update(f.torso.rot);
			float c = Mathf.Cos(f.torso.rot), s = Mathf.Sin(f.torso.rot);
			Vector2 p = headAnimation.position;
			SetPose(BikePart.Head, f.torso.x + c * (shoulderOffset + p.x) - s * p.y, f.torso.y + s * (shoulderOffset + p.x) + c * p.y, f.torso.rot + headAnimation.rotation);
		}
	}

	/// <summary>
	/// After the bike was put back on the track: wheels and arm start from rest.
	/// </summary>
	public void BikeReset()
	{
		rearWheelAngle = frontWheelAngle = 0f;
		rightArm.upperArmScale = 1f;
	}

	public void RestartFromBeginning()
	{
		BikeReset();
	}

	private void SetPose(BikePart part, ReplayBikePart p)
	{
		SetPose(part, p.x, p.y, p.rot);
	}

	private void SetPose(BikePart part, float x, float y, float rot)
	{
		BikeSprite sprite = sprites[(int)part];
		if (sprite != null)
		{
			sprite.SetPose(x, y, rot, -0.01f * System.Array.IndexOf(drawOrder, part));
		}
	}
}
