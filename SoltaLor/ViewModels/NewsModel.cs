using Newtonsoft.Json;
using System.Collections.Generic;

namespace SoltaLor.ViewModels
{
	/// <summary>
	/// Deserialized from the web service's news JSON; any list or post absent from the payload
	/// stays null, so readers must check before use.
	/// </summary>
	public class NewsResponse
	{
		public List<PatchNote> PatchNotes { get; set; }
		public List<Announcement> Announcements { get; set; }
		public EventPost EventPost { get; set; }
		public WeekendPromoPost WeekendPromoPost { get; set; }
		public HappyHourPost HappyHourPost { get; set; }
		public DiamondsPromoPost DiamondsPromoPost { get; set; }
		/// <summary>
		/// Property name is singular while the value is a list; renaming it changes the JSON key it
		/// binds to.
		/// </summary>
		public List<MaintenancePost> MaintenancePost { get; set; }
		public List<CriticalUpdatePost> CriticalUpdatePosts { get; set; }
		public RotationPromoPost RotationPromoPost { get; set; }
	}

	public class RotationPromoPost
	{
		/// <summary>
		/// The payload uses "threadID" and "is-resolved"; the attributes keep those keys bound if
		/// the C# names change.
		/// </summary>
		[JsonProperty("threadID")]
		public string ThreadID { get; set; }  // ID of the thread
		public string Subject { get; set; }  // Subject of the post
		public string Message { get; set; }  // Content of the post
		public string Date { get; set; }  // Date of the post
		public string Link { get; set; }  // Link to the post
		[JsonProperty("is-resolved")]
		public bool IsResolved { get; set; }
	}

	public class CriticalUpdatePost
	{
		[JsonProperty("threadID")]
		public string ThreadID { get; set; }  // ID of the thread
		public string Subject { get; set; }  // Subject of the post
		public string Message { get; set; }  // Content of the post
		public string Date { get; set; }  // Date of the post
		public string Link { get; set; }  // Link to the post
	}


	public class DiamondsPromoPost
	{
		[JsonProperty("threadID")]
		public string ThreadID { get; set; }  // ID of the thread
		public string Subject { get; set; }  // Subject of the post
		public string Message { get; set; }  // Content of the post
		public string Date { get; set; }  // Date of the post
		public string Link { get; set; }  // Link to the post
		[JsonProperty("is-resolved")]
		public bool IsResolved { get; set; }
	}

	public class HappyHourPost
	{
		[JsonProperty("threadID")]
		public string ThreadID { get; set; }  // ID of the thread
		public string Subject { get; set; }  // Subject of the post
		public string Message { get; set; }  // Content of the post
		public string Date { get; set; }  // Date of the post
		public string Link { get; set; }  // Link to the post
		[JsonProperty("is-resolved")]
		public bool IsResolved { get; set; }
	}

	public class WeekendPromoPost
	{
		[JsonProperty("threadID")]
		public string ThreadID { get; set; }  // ID of the thread
		public string Subject { get; set; }  // Subject of the post
		public string Message { get; set; }  // Content of the post
		public string Date { get; set; }  // Date of the post
		public string Link { get; set; }  // Link to the post
		[JsonProperty("is-resolved")]
		public bool IsResolved { get; set; }
	}

	public class EventPost
	{
		[JsonProperty("threadID")]
		public string ThreadID { get; set; }  // ID of the thread
		public string Subject { get; set; }  // Subject of the post
		public string Image { get; set; }  // URL to the image
		public string Message { get; set; }  // Content of the post
		public string Date { get; set; }  // Date of the post
		public string Link { get; set; }  // Link to the post
		[JsonProperty("is-resolved")]
		public bool IsResolved { get; set; }
		/// <summary>
		/// Starts as an empty list, so a payload without "additional_events" leaves it empty rather
		/// than null; an explicit JSON null still overwrites it.
		/// </summary>
		[JsonProperty("additional_events")]
		public List<EventPost> AdditionalEvents { get; set; } = new List<EventPost>(); // For multiple additional events
	}

	public class Announcement
	{
		public int ID { get; set; }
		public string Date { get; set; }
		public string Link { get; set; }
		[JsonProperty("featured_image_url")]
		public string FeaturedImageUrl { get; set; }
		public string Title { get; set; }
		public string Message { get; set; }
	}

	public class PatchNote
	{
		public int ID { get; set; }
		public string Date { get; set; }
		[JsonProperty("featured_image_url")]
		public string FeaturedImageUrl { get; set; }
		public string Link { get; set; }
		public string PatchInfo { get; set; }
		public string Title { get; set; }
		public string Subtitle { get; set; }
	}
}
