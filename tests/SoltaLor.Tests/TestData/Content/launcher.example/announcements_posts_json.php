[
  { "ID": 201, "Date": "2026-12-12 18:00:00", "Link": "https://portal.example/news/201", "featured_image_url": "https://launcher.example/images/news-1.png", "Title": "Winter festival begins", "Message": "Snow has reached the capital." },
  { "ID": "202", "Date": "2026-12-05 12:00:00", "Link": "https://portal.example/news/202", "featured_image_url": "images/news-2.png", "Title": "Server merge completed", "Message": "The merge finished on schedule." }
]
