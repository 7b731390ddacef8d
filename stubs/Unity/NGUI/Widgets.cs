// Stand-in for NGUI's widgets (UI plug-in): UIWidget, UILabel, UISprite, UITexture and UIFont keep their text, sprite, texture, colour, depth, pivot and size; nothing is drawn.
using UnityEngine;

public abstract class UIWidget : MonoBehaviour
{
	public enum Pivot
	{
		TopLeft,
		Top,
		TopRight,
		Left,
		Center,
		Right,
		BottomLeft,
		Bottom,
		BottomRight
	}

	[SerializeField]
	protected Material mMat;
	[SerializeField]
	protected Texture mTex;
	[SerializeField]
	Color mColor = Color.white;
	[SerializeField]
	Pivot mPivot = Pivot.Center;
	[SerializeField]
	int mDepth;

	UIPanel mPanel;

	public Color color
	{
		get { return mColor; }
		set { mColor = value; }
	}

	public float alpha
	{
		get { return mColor.a; }
		set { mColor.a = value; }
	}

	public int depth
	{
		get { return mDepth; }
		set { mDepth = value; }
	}

	public Pivot pivot
	{
		get { return mPivot; }
		set { mPivot = value; }
	}

	public virtual Material material
	{
		get { return mMat; }
		set { mMat = value; }
	}

	// The material's texture when it has one, else the widget's own.
	public virtual Texture mainTexture
	{
		get
		{
			Material mat = material;
			if (mat != null && mat.mainTexture != null)
				return mat.mainTexture;
			return mTex;
		}
		set
		{
			mTex = value;
			Material mat = material;
			if (mat != null)
				mat.mainTexture = value;
		}
	}

	// The panel above it; one is added to the top of its hierarchy when there is none, as NGUI does.
	public UIPanel panel
	{
		get
		{
			if (mPanel == null)
				mPanel = UIPanel.Find(transform);
			return mPanel;
		}
	}

	public virtual void MakePixelPerfect()
	{
		Vector3 pos = transform.localPosition;
		pos.x = Mathf.Round(pos.x);
		pos.y = Mathf.Round(pos.y);
		transform.localPosition = pos;
	}

	// Size in local units before the transform's scale: sprites and textures are sized by their scale.
	internal virtual Vector2 relativeSize
	{
		get { return new Vector2(1f, 1f); }
	}

	// The four corners of the widget in world space, placed around its origin by its pivot.
	internal Vector3[] worldCorners
	{
		get
		{
			Vector2 size = relativeSize;
			float h = (mPivot == Pivot.TopLeft || mPivot == Pivot.Left || mPivot == Pivot.BottomLeft) ? 0f : (mPivot == Pivot.TopRight || mPivot == Pivot.Right || mPivot == Pivot.BottomRight) ? 1f : 0.5f;
			float v = (mPivot == Pivot.TopLeft || mPivot == Pivot.Top || mPivot == Pivot.TopRight) ? 0f : (mPivot == Pivot.BottomLeft || mPivot == Pivot.Bottom || mPivot == Pivot.BottomRight) ? 1f : 0.5f;
			float xMin = -h * size.x;
			float yMax = v * size.y;
			Transform t = transform;
			return new Vector3[]
			{
				t.TransformPoint(new Vector3(xMin, yMax - size.y, 0f)),
				t.TransformPoint(new Vector3(xMin, yMax, 0f)),
				t.TransformPoint(new Vector3(xMin + size.x, yMax, 0f)),
				t.TransformPoint(new Vector3(xMin + size.x, yMax - size.y, 0f))
			};
		}
	}
}

public class UILabel : UIWidget
{
	public enum Effect
	{
		None,
		Shadow,
		Outline
	}

	[SerializeField]
	UIFont mFont;
	[SerializeField]
	string mText = string.Empty;
	[SerializeField]
	int mMaxLineWidth;
	[SerializeField]
	Effect mEffectStyle = Effect.None;
	[SerializeField]
	Color mEffectColor = Color.black;
	[SerializeField]
	Vector2 mEffectDistance = new Vector2(1f, 1f);

	public string text
	{
		get { return mText; }
		set { mText = value ?? string.Empty; }
	}

	public UIFont font
	{
		get { return mFont; }
		set { mFont = value; }
	}

	// In pixels; 0 for no limit.
	public int lineWidth
	{
		get { return mMaxLineWidth; }
		set { mMaxLineWidth = value; }
	}

	public Effect effectStyle
	{
		get { return mEffectStyle; }
		set { mEffectStyle = value; }
	}

	public Color effectColor
	{
		get { return mEffectColor; }
		set { mEffectColor = value; }
	}

	public Vector2 effectDistance
	{
		get { return mEffectDistance; }
		set { mEffectDistance = value; }
	}

	// The printed size in units of the font's size (the label's scale is its font size), wrapped at the line width.
	internal override Vector2 relativeSize
	{
		get
		{
			Vector2 size = mFont != null ? mFont.CalculatePrintedSize(mText, true, UIFont.SymbolStyle.None) : UIFont.EstimatePrintedSize(mText, true);
			float scale = Mathf.Abs(transform.localScale.x);
			if (mMaxLineWidth > 0 && scale > 0f)
			{
				float maxWidth = mMaxLineWidth / scale;
				if (size.x > maxWidth)
				{
					size.y *= (float)System.Math.Ceiling(size.x / maxWidth);
					size.x = maxWidth;
				}
			}
			return size;
		}
	}

	public override void MakePixelPerfect()
	{
		if (mFont != null)
		{
			float size = mFont.size;
			transform.localScale = new Vector3(size, size, 1f);
		}
		base.MakePixelPerfect();
	}
}

public class UISprite : UIWidget
{
	[SerializeField]
	string mSpriteName = string.Empty;

	public string spriteName
	{
		get { return mSpriteName; }
		set { mSpriteName = value; }
	}
}

public class UITexture : UIWidget
{
	// Modified NGUI: whether textures may be loaded while the panels are being built.
	public static bool allowLoadDynamicTextures = true;

	[SerializeField]
	Shader mShader;

	public Shader shader
	{
		get
		{
			if (mShader == null && mMat != null)
				return mMat.shader;
			return mShader;
		}
		set
		{
			mShader = value;
			if (mMat != null)
				mMat.shader = value;
		}
	}

	// Scaled to the texture's size in pixels.
	public override void MakePixelPerfect()
	{
		Texture tex = mainTexture;
		if (tex != null && tex.width > 0 && tex.height > 0)
			transform.localScale = new Vector3(tex.width, tex.height, 1f);
		base.MakePixelPerfect();
	}
}

// A bitmap font: its size in pixels; printed sizes are estimated (half the size a character, the size a line).
public class UIFont : MonoBehaviour
{
	public enum SymbolStyle
	{
		None,
		Uncolored,
		Colored
	}

	[SerializeField]
	int mSize = 32;

	public int size
	{
		get { return mSize; }
	}

	// In units of the font's size, as NGUI gives it.
	public Vector2 CalculatePrintedSize(string text, bool encoding, SymbolStyle symbolStyle)
	{
		return EstimatePrintedSize(text, encoding);
	}

	internal static Vector2 EstimatePrintedSize(string text, bool encoding)
	{
		if (string.IsNullOrEmpty(text))
			return Vector2.zero;
		if (encoding)
			text = System.Text.RegularExpressions.Regex.Replace(text, @"\[([0-9a-fA-F]{6}|-)\]", string.Empty);
		string[] lines = text.Split('\n');
		int longest = 0;
		foreach (string line in lines)
			longest = Mathf.Max(longest, line.Length);
		return new Vector2(longest * 0.5f, lines.Length);
	}
}
