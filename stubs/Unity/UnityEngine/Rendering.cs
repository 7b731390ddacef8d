// Stand-in for Unity's rendering (renderers, materials, shaders, textures, cameras, GUIText, GUI): state is kept and cameras convert screen and world for real; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Hosting;

namespace UnityEngine
{
	public partial class Component
	{
		public Camera camera
		{
			get { return GetComponent<Camera>(); }
		}

		public Renderer renderer
		{
			get { return GetComponent<Renderer>(); }
		}
	}

	public class Renderer : Component
	{
		public bool enabled = true;
		[SerializeField]
		private Material sharedMaterialValue;
		[SerializeField]
		private bool materialInstanced;

		public Material sharedMaterial
		{
			get { return sharedMaterialValue; }
			set
			{
				sharedMaterialValue = value;
				materialInstanced = false;
			}
		}

		// The renderer's own copy of its shared material, made on first use.
		public Material material
		{
			get
			{
				if (sharedMaterialValue == null || materialInstanced)
					return sharedMaterialValue;
				sharedMaterialValue = new Material(sharedMaterialValue, sharedMaterialValue.name + " (Instance)");
				materialInstanced = true;
				return sharedMaterialValue;
			}
			set
			{
				sharedMaterialValue = value;
				materialInstanced = true;
			}
		}

		// A unit cube under the transform (position, rotation, lossy scale).
		public Bounds bounds
		{
			// Unity takes these bounds from the mesh the renderer draws, so here the size ignores
			// any mesh and depends only on the transform's scale.
			get { return BoundsMath.OrientedBox(transform, Vector3.zero, Vector3.one); }
		}
	}

	public class MeshRenderer : Renderer
	{
	}

	public class LineRenderer : Renderer
	{
		[SerializeField]
		private Vector3[] positions = new Vector3[0];
		[SerializeField]
		private float startWidth = 1f;
		[SerializeField]
		private float endWidth = 1f;
		[SerializeField]
		private Color startColor = Color.white;
		[SerializeField]
		private Color endColor = Color.white;

		public void SetVertexCount(int count)
		{
			Array.Resize(ref positions, Math.Max(count, 0));
		}

		public void SetPosition(int index, Vector3 position)
		{
			positions[index] = position;
		}

		public void SetWidth(float start, float end)
		{
			startWidth = start;
			endWidth = end;
		}

		public void SetColors(Color start, Color end)
		{
			startColor = start;
			endColor = end;
		}
	}

	public class Shader : Object
	{
		private static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();

		public static Shader Find(string name)
		{
			Shader shader;
			// An unknown name makes and caches a new empty shader, so Find never returns null
			// here; Unity returns null for a shader it cannot find.
			if (!shaders.TryGetValue(name, out shader))
			{
				shader = new Shader();
				shader.name = name;
				shaders[name] = shader;
			}
			return shader;
		}
	}

	public class Material : Object
	{
		public Shader shader;
		public Texture mainTexture;
		public int renderQueue = 2000;

		public Material(Shader shader)
		{
			this.shader = shader;
		}

		internal Material(Material in_source, string in_name)
		{
			name = in_name;
			shader = in_source.shader;
			mainTexture = in_source.mainTexture;
			renderQueue = in_source.renderQueue;
		}
	}

	public class Texture : Object
	{
		public int width;
		public int height;
	}

	public class Texture2D : Texture
	{
		public Texture2D(int width, int height)
		{
			this.width = width;
			this.height = height;
		}

		// Takes the size from a PNG or JPEG header; false when the data is neither.
		public bool LoadImage(byte[] data)
		{
			int imageWidth;
			int imageHeight;
			if (!ReadPngSize(data, out imageWidth, out imageHeight) && !ReadJpegSize(data, out imageWidth, out imageHeight))
				return false;
			// Only the size is taken; no pixels are decoded or kept, while Unity decodes the image
			// into the texture and resizes it.
			width = imageWidth;
			height = imageHeight;
			return true;
		}

		private static int BigEndian(byte[] in_data, int in_offset, int in_count)
		{
			int value = 0;
			for (int i = 0; i < in_count; i++)
				value = (value << 8) | in_data[in_offset + i];
			return value;
		}

		private static bool ReadPngSize(byte[] in_data, out int out_width, out int out_height)
		{
			out_width = 0;
			out_height = 0;
			byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
			if (in_data == null || in_data.Length < 24)
				return false;
			for (int i = 0; i < signature.Length; i++)
			{
				if (in_data[i] != signature[i])
					return false;
			}
			out_width = BigEndian(in_data, 16, 4);
			out_height = BigEndian(in_data, 20, 4);
			return true;
		}

		// Walks the JPEG segments to the first start-of-frame marker, which holds the height and width.
		private static bool ReadJpegSize(byte[] in_data, out int out_width, out int out_height)
		{
			out_width = 0;
			out_height = 0;
			if (in_data == null || in_data.Length < 4 || in_data[0] != 0xFF || in_data[1] != 0xD8)
				return false;
			int offset = 2;
			while (offset + 4 <= in_data.Length)
			{
				if (in_data[offset] != 0xFF)
					return false;
				byte marker = in_data[offset + 1];
				if (marker == 0xFF)
				{
					offset++;
					continue;
				}
				if (marker == 0xD8 || marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7))
				{
					offset += 2;
					continue;
				}
				int length = BigEndian(in_data, offset + 2, 2);
				bool isFrame = marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
				if (isFrame)
				{
					if (offset + 9 > in_data.Length)
						return false;
					out_height = BigEndian(in_data, offset + 5, 2);
					out_width = BigEndian(in_data, offset + 7, 2);
					return true;
				}
				if (marker == 0xD9 || marker == 0xDA)
					return false;
				offset += 2 + length;
			}
			return false;
		}
	}

	// Looks along its +z; the screen's origin is its bottom-left corner.
	public class Camera : Behaviour
	{
		public bool orthographic;
		public float orthographicSize = 5f;
		// Vertical, in degrees.
		public float fieldOfView = 60f;
		public float nearClipPlane = 0.3f;
		public float farClipPlane = 1000f;
		public float depth;
		public int cullingMask = -1;

		// The first enabled camera on an active object tagged "MainCamera".
		public static Camera main
		{
			get
			{
				foreach (Object found in Player.FindLive(typeof(Camera), false))
				{
					Camera camera = (Camera)found;
					if (camera.enabled && camera.gameObject.tag == "MainCamera")
						return camera;
				}
				return null;
			}
		}

		public float aspect
		{
			get { return (float)Screen.width / Screen.height; }
		}

		private float HalfHeightAt(float in_distance)
		{
			return orthographic ? orthographicSize : in_distance * Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
		}

		public Vector3 ViewportToWorldPoint(Vector3 position)
		{
			float halfHeight = HalfHeightAt(position.z);
			Vector3 local = new Vector3((position.x * 2f - 1f) * halfHeight * aspect, (position.y * 2f - 1f) * halfHeight, position.z);
			return transform.position + transform.rotation * local;
		}

		public Vector3 WorldToViewportPoint(Vector3 position)
		{
			Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
			float halfHeight = HalfHeightAt(local.z);
			return new Vector3((local.x / (halfHeight * aspect) + 1f) * 0.5f, (local.y / halfHeight + 1f) * 0.5f, local.z);
		}

		public Vector3 ScreenToWorldPoint(Vector3 position)
		{
			return ViewportToWorldPoint(new Vector3(position.x / Screen.width, position.y / Screen.height, position.z));
		}

		public Vector3 WorldToScreenPoint(Vector3 position)
		{
			Vector3 viewport = WorldToViewportPoint(position);
			return new Vector3(viewport.x * Screen.width, viewport.y * Screen.height, viewport.z);
		}

		// From the near plane, through the screen point.
		public Ray ScreenPointToRay(Vector3 position)
		{
			Vector3 origin = ScreenToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
			Vector3 direction = orthographic ? transform.rotation * Vector3.forward : origin - transform.position;
			return new Ray(origin, direction);
		}
	}

	public class GUIText : Behaviour
	{
		public string text = string.Empty;
	}

	// Immediate-mode GUI: nothing is drawn on this player.
	public static class GUI
	{
		public static void Label(Rect position, string text)
		{
		}
	}
}
