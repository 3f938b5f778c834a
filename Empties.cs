public class InventoryItem {}
public interface IInventoryItem {}
public class CraftingRequirement : UnityEngine.MonoBehaviour {}
public class PrefabFilter : UnityEngine.MonoBehaviour {}
public class PreviewRenderHelper {}
public class UICraftableObject : UIDragDropItem {}
public class UIInventoryItem : UnityEngine.MonoBehaviour {}
public class UIAttachmentPoint : UnityEngine.MonoBehaviour {}
