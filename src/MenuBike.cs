/*
 * Shows a bike, with or without its rider, as a menu graphic built from a ReplayBikeNode. Create
 * assigns the skin and flags before ResetBikeNode rebuilds the node, sets its render queue and
 * child layers, and applies silhouette colouring. SetPose stores the frame that the node draws,
 * and LateUpdate reuses it for optional wheel animation. SetSkin and SetRenderOrderTarget then
 * adjust the existing node.
 */
using UnityEngine;
using System.Collections.Generic;

public class MenuBike : MonoBehaviour
{
    public bool showRider { get; private set; }

    public bool isSilhouette { get; private set; }

	public ReplayBikeNode bikeNode;
	public BikeSkin skin;
	private BikePose pose;
	
	public static MenuBike Create( BikeSkin skin, bool showRider, bool isSilhouette, float scale )
	{
		var o = new GameObject();
		o.name = "Bike";

		// Fields are assigned before ResetBikeNode because it reads skin, showRider and
		// isSilhouette to build the node.
		var menuBike = o.AddComponent<MenuBike>();
		menuBike.skin = skin;
		menuBike.showRider = showRider;
        menuBike.isSilhouette = isSilhouette;
		menuBike.ResetBikeNode();
		o.transform.localScale = scale * Vector3.one;
		o.layer = GameObjectLayers.Menu;
		return menuBike;
	}
	
	public void ResetBikeNode()
	{
		// Remove old bike node transforms
		if( bikeNode != null )
		{
			var childrenToDestroy = new List<GameObject>();
			foreach( Transform child in transform )
			{
				childrenToDestroy.Add( child.gameObject );
			}
			childrenToDestroy.ForEach( ( child ) =>
			{
				GameObject.Destroy( child );
			} );
		}
		
		bikeNode = new ReplayBikeNode( transform, skin, showRider );
		bikeNode.SetRenderQueue( 3999 );
		Setup();
		
		
		// Silhouette mode swaps the sprite material's shader and tints it black.
		if( isSilhouette )
        {
            bikeNode.spriteMaterial.shader = Resources.Load<Shader>( "Materials/Alpha Blend Shader No Depth Test Colored" );
            bikeNode.spriteMaterial.color = Color.black;
        }
		
	}
	
	private void Setup()
	{
		bikeNode.SetRenderQueue( 3999 );
		// Each sprite child is set back to unit scale and put on the Menu layer, matching the
		// layer Create gives the root object.
		for (int t=0; t<bikeNode.spriteParent.childCount; t++)
		{
			Transform child = bikeNode.spriteParent.GetChild(t);
			
			float s = 1.0f;
			child.localScale = new Vector3( s, s, s );
			
			GameObject go = child.gameObject;
			go.layer = GameObjectLayers.Menu;
		}
	}
	
	public void SetPose( BikePose pose )
	{
		this.pose = pose;
		// Both wheels' angular velocity is cleared before the frame is drawn.
		pose.frame.rearWheel.angVel = pose.frame.frontWheel.angVel = 0;
		bikeNode.UpdateGraphics( pose.frame );
	}

    private void Update() 
	{
		bikeNode.Update();
	}


    public bool animateWheelsByTransform = false;
    void LateUpdate()
	{
	   if( animateWheelsByTransform == true )
       {
	       // The wheels make one full turn per world unit moved: at x = 0.5 both angles become -π,
	       // and at x = 1 they become -2π. This redraws the frame last passed to SetPose.
	       bikeNode.rearWheelAngle = bikeNode.frontWheelAngle = -transform.position.x * 2.0f * Mathf.PI;
	       bikeNode.UpdateGraphics( pose.frame );
	   }
	}
	
	public void SetSkin( BikeSkin skin, bool isSilhouette )
	{
		bikeNode.LoadSkin( skin, showRider);
		Setup();
		
        this.isSilhouette = isSilhouette;
        
		// Silhouette here loads a different shader path than ResetBikeNode does, and when the flag
		// is false the current shader and colour are left as they are.
		if( isSilhouette )
        {
            bikeNode.spriteMaterial.shader = Resources.Load<Shader>( "Materials/Alpha Blend No Depth Test Silhouette" );
            bikeNode.spriteMaterial.color = Color.black;
        }
        
	}
	
	public void SetRenderOrderTarget( UIWidget target )
	{
        // Adopts the render queue of the widget's draw call material so the bike sorts with that
        // widget. With no widget, draw call, renderer or material, the queue stays unchanged.
        if( target != null && target.drawCall != null )
        {
            MeshRenderer meshRenderer = target.drawCall.GetComponent<MeshRenderer>();
            if( meshRenderer && meshRenderer.sharedMaterial )
            {
                bikeNode.SetRenderQueue( meshRenderer.sharedMaterial.renderQueue );
            }
        }
	}
}
