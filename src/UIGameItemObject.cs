/// <summary>
/// The object the player is dragging out of the build menu to place it in the world, and how it is being placed.
/// Whatever drags an object into place sets these while the drag lasts, and clears them once the object is dropped.
/// </summary>

static public class UIGameItemObject
{
	/// <summary>
	/// The dragged object, translucent and checking its collisions.
	/// </summary>

	static public DraggedObject draggedObject;

	/// <summary>
	/// Placement rules of the dragged object, if it has them.
	/// </summary>

	static public PlaceableObject draggedPlaceable;

	/// <summary>
	/// The dragged object's faction object, if it has one.
	/// </summary>

	static public FactionObject draggedFactionObject;

	/// <summary>
	/// The dragged object's own placement projector, if it has one.
	/// </summary>

	static public IProjector draggedProjector;

	/// <summary>
	/// The dragged road end point, if a road is being placed.
	/// </summary>

	static public RoadEndPoint draggedRoad;

	/// <summary>
	/// Height the player raised or lowered the dragged object by, within its placement's height adjustment range.
	/// </summary>

	static public float targetHeightOffset = 0f;

	/// <summary>
	/// Rotation around the vertical axis the player chose for the dragged object, in degrees.
	/// </summary>

	static public float targetRotation = 0f;
}
