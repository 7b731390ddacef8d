/*
 * Drag-and-drop tile for a vehicle part in the editor panel. A tile can be a category, a sub-part
 * or a variation. Setup loads the part prefab and decides which label, info, variations and
 * sub-list controls, lock icon and glow apply. Pressing lifts the texture to the touch. Dragging
 * moves the button while counter-moving its decorations. Once the drag passes a threshold, the
 * panel is told to create the part and Drop restores every position. Clicks without a drag go to
 * the panel for sub-part and variation tiles.
 */
using UnityEngine;

public class PartButton : DragDropItem
{
		private VehicleEditorPanel parentPanel;
		/// <summary>
		/// Tint for the category background sprite while that category is selected.
		/// </summary>
		private Color selectedPartCategoryColor = new Color (0.1f, 0.1f, 0.1f);
		/// <summary>
		/// Position that Drop returns the button to.
		/// </summary>
		private Vector3 originalPosition;

		public UILabel partName;
		public float iconLocalSize = 200;
		public GameObject glowEffect;
		public Transform glowScale;
		public UILabel partCount;
		public UIWidget subPartsListAnchor;
		public UITexture displayTexture;
		public GameObject subListArrow;
		public GameObject infoButton;
		public GameObject variationsButton;
		public GameObject lockedIcon;

		[HideInInspector]
		public bool subPartSelection;
		[HideInInspector]
		public bool variationSelection;
		[HideInInspector]
		public bool lockedPart;
		
		public string prefabName;
		public string parentName;
		public int variationIndex;
		[HideInInspector]
		public bool required;
		[HideInInspector]
		public VehiclePartType requiredPartType;
		[HideInInspector]
		GameObject objectPrefab;
		[HideInInspector]
		public bool isCockpit;
		[HideInInspector]
		public bool isHinge;

		bool leftSelectionArea = false;
		bool wasDragged = false;
		/// <summary>
		/// Minimum drag distance, in local units, before a sub-part or variation tile creates a
		/// part.
		/// </summary>
		public float dragDistanceForPartCreation = 50;  
		/// <summary>
		/// Rightward drag in local x that creates a part from any tile, including a category tile.
		/// </summary>
		public float dragDistanceForPartCreationFromLeft = 300;  

		[HideInInspector]
		public bool hasSubParts = false;
		[HideInInspector]
		public bool hasVariations = false;

		UIRoot uiRoot;

		/// <summary>
		/// Local positions captured in Start. Drag shifts these children to keep them still, and
		/// Drop resets them to these values.
		/// </summary>
		private Vector3 displayTextureInitialOffset;
		private Vector3 subListArrowInitialOffset;
		private Vector3 infoButtonInitialOffset;
		private Vector3 variationsButtonInitialOffset;
		private Vector3 partNameInitialOffset;
		private Vector3 glowScaleInitialOffset;
		private Vector3 subPartsListAnchorInitialOffset;

		void Start ()
		{
				uiRoot = NGUITools.FindInParents<UIRoot> (gameObject);
				displayTextureInitialOffset = displayTexture.transform.localPosition;
				subListArrowInitialOffset = subListArrow.transform.localPosition;
				infoButtonInitialOffset = infoButton.transform.localPosition;
				variationsButtonInitialOffset = variationsButton.transform.localPosition;
				partNameInitialOffset = partName.transform.localPosition;
				glowScaleInitialOffset = glowScale.transform.localPosition;
				subPartsListAnchorInitialOffset = subPartsListAnchor.transform.localPosition;
		}

		/// <summary>
		/// Chooses the name label from the mode: the sub-category name for sub-parts, the variation
		/// name for variations, and none for categories. It then loads the part image, shown black
		/// when the part is locked.
		/// </summary>
		void SetTextureOrCreateMeshVisual ()
		{
		
				BaseVehiclePart part = objectPrefab.GetComponent<BaseVehiclePart> ();
				if (part != null) {
						if (subPartSelection) {
								partName.gameObject.SetActive (true);
								string subCategoryLocalizationKey = GameManager.GetPartSubCategoryLocalizationKey (part.gameObject.name);
								partName.text = Localization.instance.Get (subCategoryLocalizationKey);
						} else if (variationSelection) {
								partName.gameObject.SetActive (true);
								string localizationKey = GameManager.GetPartLocalizationKey (part.gameObject.name, variationIndex);
								partName.text = Localization.instance.Get (localizationKey);
						} else {
								partName.gameObject.SetActive (false);
						}
				}
				lockedIcon.SetActive (lockedPart);

				displayTexture.gameObject.SetActive (true);
				// Loaded by visual variation name plus a two-digit index, for example "Name_03"
				// for variation 3.
				displayTexture.mainTexture = Resources.Load ("Textures/UI/CarParts/" + part.visualVariationName + "_" + variationIndex.ToString ("00")) as Texture;
				if (lockedPart) {
						displayTexture.color = Color.black;
				} else {
						displayTexture.color = Color.white;
				}
		}

		/// <summary>
		/// Activates the color in the part category background, simulating "selected" state
		/// </summary>
		public void PartCategoryActivated (bool activate)
		{
				if (decorationAttached != null) {
						UISprite[] backgroundSprites = decorationAttached.GetComponentsInChildren<UISprite> (true);
						foreach (UISprite sprite in backgroundSprites) {
								if (sprite.spriteName == "vehiculeeditor_btn_background") {
										sprite.color = activate ? selectedPartCategoryColor : Color.white;
								}
						}
				}
		}

		Transform decorationAttached;
		
		public void Setup (
                                VehicleEditorPanel in_messageReceiver, 
                                string in_prefabName, 
                                string in_parentName, 
                                int in_variation, 
                                bool in_subPartSelection, 
                                bool in_variationSelection, 
                                Transform decorationAttached = null)
		{
				// A null argument keeps the decoration from an earlier Setup.
				if (decorationAttached != null) {
						this.decorationAttached = decorationAttached;
				}

				PartCategoryActivated (false);

				prefabName = in_prefabName;
				parentName = in_parentName;
				variationIndex = in_variation;				

				lockedPart = !GameManager.Instance.IsPartUnlocked (prefabName, variationIndex);

				partName.gameObject.SetActive (!in_subPartSelection);
				if (!in_subPartSelection) {
						partName.text = Localization.instance.Get ("Label_" + in_parentName);
				}
				
				
				subPartSelection = in_subPartSelection;
				// Cockpit and hinge tiles are recognised by their category folder name, and the
				// glow and counter rules below depend on this.
				isCockpit = in_parentName == "Cockpits";
				isHinge = in_parentName == "Hinge";
				// For example, category "Wheels" and prefab "Wheel01" load
				// "Prefabs/CarParts/Wheels/Wheel01".
				string path = "Prefabs/CarParts/" + in_parentName + "/" + in_prefabName;
				objectPrefab = Resources.Load (path) as GameObject;
				BaseVehiclePart part = objectPrefab.GetComponent<BaseVehiclePart> ();
				variationSelection = in_variationSelection;

				// The "n / 1" counter appears only on the cockpit category tile.
				partCount.gameObject.SetActive (!variationSelection && !in_subPartSelection && isCockpit);
				infoButton.SetActive (in_subPartSelection || objectPrefab.GetComponent<RotatingJointConnector> () != null);

				parentPanel = in_messageReceiver;

				// A category tile becomes required when a vehicle part type of the same name has
				// any requirement other than NotRequired. If several match, the last one is kept.
				if (!subPartSelection) {
						foreach (VehiclePartType partType in parentPanel.vehicle.partTypes) {
								if (partType.name == parentName && partType.requirement != PartRequirement.NotRequired) {
										required = true;
										requiredPartType = partType;
								}
						}
				}

				if (variationSelection) {
						subListArrow.SetActive (false);
				} else {
						UnityEngine.Object[] parts = Resources.LoadAll ("Prefabs/CarParts/" + parentName);
						// The sub-list arrow needs at least two prefabs in the category folder.
						hasSubParts = parts != null && parts.Length > 1;
						subListArrow.SetActive (!isCockpit && !subPartSelection && hasSubParts);
						
						hasVariations = false;
						if (part.visualVariationCount > 0) {
								hasVariations = true;
						}
				}
				
				// The variations button belongs to sub-part tiles whose part has visual
				// variations. hasVariations keeps its earlier value when the tile is a variation
				// tile.
				variationsButton.SetActive (subPartSelection && hasVariations);

				UpdateGlow ();
				
				SetTextureOrCreateMeshVisual ();
		}

		protected override void OnPress (bool in_isPressed)
		{
				// Locked variation tiles ignore press, click and drag.
				if (variationSelection && lockedPart) {
						return;
				}
				if (in_isPressed) {
						Vector3 displayTexturePosition = displayTexture.transform.localPosition;				
						displayTexturePosition = Minority.Util.Vector2(displayTexturePosition);

						Vector2 projectionOffset = UICamera.currentTouch.pos - Minority.Util.Vector2(UICamera.currentCamera.WorldToScreenPoint(displayTexture.transform.position));

						// Moves the texture under the touch. The screen-pixel offset between the
						// touch and the texture is scaled by 1536 / Screen.height. With a height
						// of 768, an offset of (10, -4) pixels becomes (20, -8).
						displayTexturePosition.x += projectionOffset.x * 1536f / Screen.height;
						displayTexturePosition.y += projectionOffset.y * 1536f / Screen.height;
						// A z of -250 brings the lifted texture in front of the other tiles.
						displayTexturePosition.z = -250;
						displayTexture.transform.localPosition = displayTexturePosition;
						originalPosition = transform.localPosition;
				} else {
						// On release, Drop restores every position and the drag flags are cleared
						// for the next press.
						Drop ();
						leftSelectionArea = false;
						wasDragged = false;
				}
				base.OnPress (in_isPressed);
		}

		void OnClick ()
		{
				if (variationSelection && lockedPart) {
						return;
				}
				// A press that was dragged does not count as a click. Category tiles do nothing on
				// click; their sub-list is opened through OnSubpartsButton.
				if (!wasDragged) {
						if (subPartSelection) {
								if (AkSoundEngine.IsInitialized ()) {
										AkSoundEngine.PostEvent (AK.EVENTS.EDITOR_SELECT_PART, gameObject);
								}
								parentPanel.OnPartButtonClick (this.gameObject);
						} else if (variationSelection) {
								if (AkSoundEngine.IsInitialized ()) {
										AkSoundEngine.PostEvent (AK.EVENTS.EDITOR_SELECT_PART, gameObject);
								}
								parentPanel.OnPartVariationButtonClick (this.gameObject);
						}					
				}
		}
		
		protected override void OnDrag (Vector2 delta)
		{
				if (variationSelection && lockedPart) {
						return;
				}
				if (mIsDragging && !leftSelectionArea) {
						// Because && binds tighter than ||, this reads as (sub-part or variation)
						// and distance ≥ 50, or x gained ≥ 300. A category tile therefore creates
						// a part only by a rightward drag of 300 units.
						if ((subPartSelection || variationSelection) && ((originalPosition - mTrans.localPosition).magnitude) >= dragDistanceForPartCreation || (mTrans.localPosition.x - originalPosition.x) >= dragDistanceForPartCreationFromLeft) {
								parentPanel.OnPartButtonMovedOutOfSelectionArea (this.gameObject);
								leftSelectionArea = true;
								// After the panel takes over, leftSelectionArea stops the button
								// from moving for the rest of this drag.
								Drop ();
						}
				}

				if (!leftSelectionArea) {
						// NGUI touch id -1 is the left mouse button and touches are zero or more,
						// so right- and middle-button drags are ignored.
						if (enabled && UICamera.currentTouchID > -2) {
								// The first drag event only starts dragging and records the
								// parent, without moving anything.
								if (!mIsDragging) {
										mIsDragging = true;
										mParent = mTrans.parent;
								} else {
										// Converts screen pixels to UI units through the root's
										// active height, for example 10 px × 1536 / 768 = 20
										// units. The children are moved back by the same amount,
										// so only the button and its texture follow the finger.
										Vector3 deltaScreen = delta * uiRoot.activeHeight / Screen.height;
										mTrans.localPosition += deltaScreen;
										
										subListArrow.transform.localPosition -= deltaScreen;
										infoButton.transform.localPosition -= deltaScreen;
										variationsButton.transform.localPosition -= deltaScreen;
										partName.transform.localPosition -= deltaScreen;
										glowScale.transform.localPosition -= deltaScreen;
										subPartsListAnchor.transform.localPosition -= deltaScreen;

								}
						}
				}

				if (!wasDragged) {
						// The start position is taken from the first drag event, before any
						// movement.
						originalPosition = mTrans.localPosition;
				}
				wasDragged = true;
		}

		protected override void Drop ()
		{
				transform.localPosition = originalPosition;
				displayTexture.transform.localPosition = displayTextureInitialOffset;

				subListArrow.transform.localPosition = subListArrowInitialOffset;
				infoButton.transform.localPosition = infoButtonInitialOffset;
				variationsButton.transform.localPosition = variationsButtonInitialOffset;
				partName.transform.localPosition = partNameInitialOffset;
				glowScale.transform.localPosition = glowScaleInitialOffset;
				subPartsListAnchor.transform.localPosition = subPartsListAnchorInitialOffset;
		}

		/// <summary>
		/// Empty, so the base class's table update does not run for part buttons.
		/// </summary>
		protected override void UpdateTable ()
		{
		}

		void UpdateGlow ()
		{
				if (glowEffect.activeInHierarchy) {
						// The glow's scale follows the panel's shared glow scale while the glow is
						// shown.
						glowScale.transform.localScale = parentPanel.commonGlowScale.transform.localScale;					
				}
					
				// A firstTouchId other than -1 means the vehicle is being touched directly, and
				// the glow is left as it is.
				if (parentPanel.editor.firstTouchId != -1) {
						// dont do anything when the user is manipulating the vehicle directy from the screen
						return;
				}
					
				bool toggleTo = false;
				// Trying to avoid tutorial glow conflictions
				if (parentPanel.handHoldingTutorial == null) {
						// Reads as (not a hinge, variation or sub-part) or a cockpit. Glow is
						// suppressed while a hand-holding tutorial exists.
						if (!isHinge && !variationSelection && !subPartSelection || isCockpit) {
								if (required) {
										// A required category glows while the part type's parent
										// has no children, meaning no such part has been placed
										// yet.
										if (requiredPartType.parent.transform.childCount == 0) {
												toggleTo = true;
										}	
								} else if (isCockpit) {
										toggleTo = !parentPanel.vehicle.HasCockpit ();
								} else {
										toggleTo = true;
								}
						}
				}
				// SetActive is called only when the glow state actually changes.
				if (toggleTo != glowEffect.activeSelf) {
						glowEffect.SetActive (toggleTo);
				}
		}

		void Update ()
		{
				if (isCockpit) {
						if (parentPanel.vehicle.HasCockpit ()) {
								// The cockpit counter shows 1 / 1 or 0 / 1, updated every frame.
								partCount.text = "1 / 1";
						} else {
								partCount.text = "0 / 1";
						}
				}
				UpdateGlow ();
		}
		
		void OnInfoButton (GameObject in_button)
		{
				if (AkSoundEngine.IsInitialized ()) {
						AkSoundEngine.PostEvent (AK.EVENTS.UI_FORWARD, gameObject);
				}

				// The popup receives the stripped prefab name and the prefab's part component.
				PopupManager.instance.InsertPartInfoPopup (VehicleEditorPanel.GetStrippedPartName (prefabName), objectPrefab.GetComponent<BaseVehiclePart> ());
		}
		
		void OnSubpartsButton (GameObject in_button)
		{
				parentPanel.OnPartCategoryButtonClick (this.gameObject);
		}
		
		void OnVariationsButton (GameObject in_button)
		{
				parentPanel.ShowVariations (this);
		}
}
