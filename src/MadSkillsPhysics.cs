/*
 * Wraps the native MadSkillsPhysics library through P/Invoke and keeps the managed side of each
 * simulated bike in step with it. AddTrack must run before AddBike: bikes are created against the
 * registered track's native pointer, and a bike added without a track gets no native pointer and
 * is skipped when stepping. UpdatePhysics advances every registered bike by Time.fixedDeltaTime
 * with shared input, then copies particle positions, wheel state and crash state back into the
 * PlayerBike. A sampled coordinate that becomes NaN or infinite, or jumps by more than 15 between
 * steps, sends the player back to the menu scene with an error alert.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

public class MadSkillsPhysics : MonoSingleton<MadSkillsPhysics> {

    [DllImport ("MadSkillsPhysics")]
    private static extern IntPtr MadSkillsPhysics_CreateBike(IntPtr track, float bikePosZ, bool turboIsEnabled, bool isEasyMode, int bikeClass);

    [DllImport ("MadSkillsPhysics")]
    private static extern IntPtr MadSkillsPhysics_CreateTrack(int xsize, int ysize, int[] heightData);

    [DllImport ("MadSkillsPhysics")]
    private static extern void MadSkillsPhysics_Step(IntPtr bike, float timesliceToRender, float xLean, float yLean, bool isThrottling, bool isBraking);

	[DllImport ("MadSkillsPhysics")]
	private static extern void MadSkillsPhysics_GetParticlePositions(IntPtr bike, int length, float[] positions, out bool hasCrashed, out float rearWheelAngVel, out float frontWheelAngVel, out float rearWheelTrackPenetration, out float frontWheelTrackPenetration, out bool usesRocket, out bool riderCollision, out bool riderTorsoCollision, out float rearWheelMaxStress, out float frontWheelMaxStress);

    [DllImport ("MadSkillsPhysics")]
    private static extern void MadSkillsPhysics_ResetBike(IntPtr bike, float x, float y, bool atStart, float startGatePosX);

    [DllImport ("MadSkillsPhysics")]
    private static extern void MadSkillsPhysics_SetRiderDamp(IntPtr bike, float damp);

    [DllImport ("MadSkillsPhysics")]
    private static extern void MadSkillsPhysics_CrossedFinishLine(IntPtr bike);

    [DllImport ("MadSkillsPhysics")]
    private static extern void MadSkillsPhysics_UseRocket(IntPtr bike, float initialMagnitude = 4200f, float initialDuration = 0.1f, float boostMagnitude = 100f, float boostDuration = 5f);

    [DllImport ("MadSkillsPhysics")]
    private static extern void MadSkillsPhysics_PrintParticleState(IntPtr bike, float x, float y, float z);

    private List<PlayerBike> bikes = new List<PlayerBike>();
	private Track track;
	[SerializeField]
	float startGatePosX;

	/// <summary>
	/// Indices into the flat positions array that are sampled for the sanity checks.
	/// previousBikePositions holds one value per index, taken at the last step or reset.
	/// </summary>
	private static readonly int[] testBikeIndices = new int[] { 0, 1, 3, 4 };
	private static float[] previousBikePositions = new float[testBikeIndices.Length];

    private static readonly string[] profilerBikeNameLookupTable = new string[] { "Update Bike 0", "Update Bike 1" , "Update Bike 2" , "Update Bike 3" , "Update Bike 4" , "Update Bike 5" , "Update Bike 6" };

    public static void AddBike(PlayerBike bike) {
        // The bike class is clamped to 0..9 before it reaches native code, so 12 becomes 9 and -1
        // becomes 0.
        int bikeClass = Mathf.Clamp(bike.bikeClass, 0, 9);

        if (MonoSingleton<MadSkillsPhysics>.instance.track) {
            Debug.Log("Adding bike");
            bike.physicsPtr = MadSkillsPhysics_CreateBike(MonoSingleton<MadSkillsPhysics>.instance.track.physicsPtr, bike.transform.position.z, bike.turboEnabled, bike.isEasyMode, bikeClass);
        }
        else {
            Debug.LogError("No track,");
        }
        
		// The bike is added to the list even when no native bike was created.
		MonoSingleton<MadSkillsPhysics>.instance.bikes.Add(bike);
    }

    public static void AddTrack(Track track) {
        track.physicsPtr = MadSkillsPhysics_CreateTrack(track.hmap.xsize, track.hmap.ysize, track.hmap.heightData);
		MonoSingleton<MadSkillsPhysics>.instance.track = track;
    }

    /// <summary>
    /// Moves the native bike to (x, y), then reads its state back once. Positions, crash flag,
    /// rider contact and rocket state match the reset, while wheel spin, penetration and stress are
    /// zeroed instead of taking the values read.
    /// </summary>
    public static void ResetBike(PlayerBike bike, float x, float y, bool atStart) {
		bool hasCrashed = false;
		MadSkillsPhysics_ResetBike(bike.physicsPtr, x, y, atStart, MonoSingleton<MadSkillsPhysics>.instance.startGatePosX);
        float rearWheelAngVel, frontWheelAngVel;
        float rearWheelPenetration, frontWheelPenetration;
        bool usesRocket;
        
        float rearWheelMaxStress, frontWheelMaxStress;
        MadSkillsPhysics_GetParticlePositions(bike.physicsPtr, 48, bike.physics.positions, out hasCrashed, out rearWheelAngVel, out frontWheelAngVel, out rearWheelPenetration, out frontWheelPenetration, out usesRocket, out bike.riderIsInContact, out bike.riderTorsoIsInContact, out rearWheelMaxStress, out frontWheelMaxStress);
        bike.rearWheel.angVel = 0.0f;
		bike.frontWheel.angVel = 0.0f;
        bike.rearWheel.penetration = 0.0f;
        bike.frontWheel.penetration = 0.0f;
		bike.rearWheel.maxStress = 0.0f;
		bike.frontWheel.maxStress = 0.0f;
        bike.hasCrashed = hasCrashed;
        bike.bikeNode.rocketEnabled = usesRocket;
        bike.ResetBike();

		// Reseeding the sampled positions keeps the next step's jump check from comparing against
		// the location before the reset, which after a long move would look like a jump of more
		// than 15.
		for(int i = 0; i < testBikeIndices.Length; i++){
			previousBikePositions[i] = bike.physics.positions[testBikeIndices[i]];
        }
    }

    public static void UpdatePhysics(Vector2 lean, bool isThrottling, bool isBraking) {
        // No stepping while a scene loads.
        if (SceneLoader.isLoading) return;
        
        int numBikes = MonoSingleton<MadSkillsPhysics>.instance.bikes.Count;
        PlayerBike bike = null;
		for (int i = 0; i < numBikes; i++) {

			bike = MonoSingleton<MadSkillsPhysics>.instance.bikes[i];

			bool hasCrashed = false;
			if (bike != null) {
				try {
					// Bikes without a track or native pointer are skipped silently.
					if (MonoSingleton<MadSkillsPhysics>.instance.track != null && bike.physicsPtr != IntPtr.Zero) {
						// An active rocket keeps the throttle on regardless of player input.
						MadSkillsPhysics_Step(bike.physicsPtr, Time.fixedDeltaTime, lean.x, lean.y, isThrottling || bike.bikeNode.rocketEnabled, isBraking);
						bool usesRocket;
						float rearWheelAngVel, frontWheelAngVel;
						float frontWheelMaxStress, rearWheelMaxStress;
						MadSkillsPhysics_GetParticlePositions(bike.physicsPtr, 48, bike.physics.positions, out hasCrashed, out rearWheelAngVel, out frontWheelAngVel, out bike.rearWheel.penetration, out bike.frontWheel.penetration, out usesRocket, out bike.riderIsInContact, out bike.riderTorsoIsInContact, out rearWheelMaxStress, out frontWheelMaxStress);
						
						bike.rearWheel.angVel = rearWheelAngVel;
						bike.frontWheel.angVel = frontWheelAngVel;
						bike.hasCrashed = hasCrashed;
						bike.bikeNode.rocketEnabled = usesRocket;
						bike.rearWheel.maxStress = rearWheelMaxStress;
						bike.frontWheel.maxStress = frontWheelMaxStress;
						bike.UpdateParticles();

						bool arePositionsBroken = false;
						bool haveBikeExploded = false;
						// Example: a sampled value moving from 3.0 to 19.5 gives a difference of
						// 16.5, which is over 15, so the bike counts as exploded. A NaN or
						// infinite value marks the positions as broken instead.
						for(int j = 0; j < testBikeIndices.Length; j++){
							int index = testBikeIndices[j];
							float newPos = bike.physics.positions[index];
							arePositionsBroken |= !isFloatSafeForBike(newPos);
							float diff = Mathf.Abs(newPos - previousBikePositions[j]);
							haveBikeExploded |= diff > 15.0f;
							previousBikePositions[j] = newPos;
						}

						// Either check loads the menu scene and stops stepping the remaining
						// bikes. When both fire, the explosion message is the one shown.
						if(arePositionsBroken || haveBikeExploded){
							SceneLoader.Load(Scenes.menuScene, delegate{
								MonoSingleton<MenuSystem>.instance.StashPop();
                                if (haveBikeExploded) {
                                    Alert.ShowError(Language.GetTranslatedText("MADSKILLSPHYSICS_OOPSSORRY"), Language.GetTranslatedText("MADSKILLSPHYSICS_BIKEEXPLODED"), Alert.Type.Ok);
                                }
                                else if (arePositionsBroken) {
                                    Alert.ShowError(Language.GetTranslatedText("MADSKILLSPHYSICS_OOPSSORRY"), Language.GetTranslatedText("MADSKILLSPHYSICS_SOMETHINGTERRIBLYWRONG"), Alert.Type.Ok);
                                }
							});
							break;
						}
					}
				}
				catch (Exception err) {
					// An exception from one bike is logged, and the loop continues with the next
					// bike.
					Debug.LogException(err);
				}
			}
			else {
				Debug.LogError("Bike is null!");
			}
		}
    }

	private static bool isFloatSafeForBike(float f){
		return !float.IsNaN(f) && !float.IsInfinity(f);
	}
		
    public static void SetRiderDamp(PlayerBike bike, float damp) {
        MadSkillsPhysics_SetRiderDamp(bike.physicsPtr, damp);
    }

    public static void CrossedFinishLine(PlayerBike bike) {
        MadSkillsPhysics_CrossedFinishLine(bike.physicsPtr);
    }

    public static void UseRocket(PlayerBike bike) {
        // Overrides the extern defaults by passing initialMagnitude 2200, initialDuration 0.1,
        // boostMagnitude 150 and boostDuration 1.0.
        MadSkillsPhysics_UseRocket(bike.physicsPtr, 2200, 0.1f, 150, 1.0f);
    }
    
    public static void PrintParticleState(PlayerBike bike, Vector3 relativeToPosition) {
        MadSkillsPhysics_PrintParticleState(bike.physicsPtr, relativeToPosition.x, relativeToPosition.y, relativeToPosition.z);
    }

}
