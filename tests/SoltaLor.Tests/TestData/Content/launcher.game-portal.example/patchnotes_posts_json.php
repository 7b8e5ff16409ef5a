[
  { "ID": "102", "Date": "2026-12-10 10:00:00", "Modified": "2026-12-10 11:00:00", "PatchInfo": "Balance changes.", "Title": "Patch 1.0.0.2", "Subtitle": "Balance and fixes", "Link": "https://portal.example/patchnotes/102", "featured_image_url": "https://launcher.example/images/patch-2.png" },
  { "ID": "101", "Date": "2026-11-28 09:30:00", "Modified": "2026-11-28 09:30:00", "PatchInfo": "New dungeon.", "Title": "Patch 1.0.0.1", "Subtitle": "New dungeon", "Link": "https://portal.example/patchnotes/101", "featured_image_url": "images/patch-1.png" }
]
