// Stand-in for the HTMLEngine add-on's NGUIHTML and NGUILinkText components: the html is shown as plain text on the
// object's UILabel, and each link becomes a child object (named by its text) with a UILabel and an NGUILinkText that
// sends onLinkClicked up the hierarchy when clicked. Nothing is laid out or drawn.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

public class NGUIHTML : MonoBehaviour
{
	private static readonly Regex hiddenBlocks = new Regex(@"<(head|script|style)\b[^>]*>.*?</\1\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
	private static readonly Regex lineBreaks = new Regex(@"<\s*(br|/p|p|/div|/li|/h[1-6]|/tr)\b[^>]*>", RegexOptions.IgnoreCase);
	private static readonly Regex links = new Regex("<a\\b[^>]*?href\\s*=\\s*(?:\"([^\"]*)\"|'([^']*)'|([^\\s>]+))[^>]*>(.*?)</a\\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
	private static readonly Regex tags = new Regex(@"<[^>]*>");

	public string html = string.Empty;

	[NonSerialized] private string shownHtml;
	[NonSerialized] private List<GameObject> linkObjects = new List<GameObject>();

	private void Update()
	{
		if (html == shownHtml)
			return;
		shownHtml = html;
		foreach (GameObject linkObject in linkObjects)
			Destroy(linkObject);
		linkObjects.Clear();

		string source = hiddenBlocks.Replace(html ?? string.Empty, string.Empty);
		UILabel label = GetComponent<UILabel>();
		if (label == null)
			label = gameObject.AddComponent<UILabel>();
		label.text = ToPlainText(source);
		foreach (Match link in links.Matches(source))
		{
			string url = WebUtility.HtmlDecode(link.Groups[1].Success ? link.Groups[1].Value : link.Groups[2].Success ? link.Groups[2].Value : link.Groups[3].Value);
			string text = ToPlainText(link.Groups[4].Value);
			GameObject linkObject = new GameObject(text.Length > 0 ? text : url);
			linkObject.layer = gameObject.layer;
			linkObject.transform.parent = transform;
			linkObject.transform.localPosition = Vector3.zero;
			linkObject.transform.localRotation = Quaternion.identity;
			linkObject.transform.localScale = Vector3.one;
			linkObject.AddComponent<UILabel>().text = text;
			linkObject.AddComponent<BoxCollider>();
			linkObject.AddComponent<NGUILinkText>().linkText = url;
			linkObjects.Add(linkObject);
		}
	}

	private static string ToPlainText(string in_html)
	{
		string text = lineBreaks.Replace(in_html, "\n");
		text = WebUtility.HtmlDecode(tags.Replace(text, string.Empty));
		StringBuilder result = new StringBuilder();
		foreach (string line in text.Split('\n'))
		{
			string collapsed = Regex.Replace(line, @"\s+", " ").Trim();
			if (collapsed.Length == 0 && (result.Length == 0 || result.ToString().EndsWith("\n\n")))
				continue;
			result.Append(collapsed).Append('\n');
		}
		return result.ToString().Trim();
	}
}

public class NGUILinkText : MonoBehaviour
{
	public string linkText;

	private void OnClick()
	{
		SendMessageUpwards("onLinkClicked", gameObject, SendMessageOptions.DontRequireReceiver);
	}
}
