{
  "PatchNotes": [
    { "ID": 102, "Date": "2026-12-10 10:00:00", "featured_image_url": "https://launcher.example/images/patch-2.png", "Link": "https://portal.example/patchnotes/102", "PatchInfo": "Balance changes.", "Title": "Patch 1.0.0.2", "Subtitle": "Balance and fixes" }
  ],
  "Announcements": [
    { "ID": 201, "Date": "2026-12-12 18:00:00", "Link": "https://portal.example/news/201", "featured_image_url": "https://launcher.example/images/news-1.png", "Title": "Winter festival begins", "Message": "Snow has reached the capital." }
  ],
  "EventPost": {
    "threadID": "301", "Subject": "Double experience weekend", "Image": "https://launcher.example/images/event-1.png", "Message": "All experience gains are doubled.", "Date": "2026-12-11 08:00:00", "Link": "https://portal.example/events/301", "is-resolved": false,
    "additional_events": [
      { "threadID": "302", "Subject": "Guild siege tournament", "Image": "", "Message": "Sign up your guild.", "Date": "2026-12-01 20:00:00", "Link": "https://portal.example/events/302", "is-resolved": true }
    ]
  },
  "WeekendPromoPost": { "threadID": "401", "Subject": "Weekend sale", "Message": "30% off.", "Date": "2026-12-09 00:00:00", "Link": "https://portal.example/store", "is-resolved": true },
  "HappyHourPost": { "threadID": "402", "Subject": "Happy hour", "Message": "Bonus drops.", "Date": "2026-12-08 18:00:00", "Link": "https://portal.example/store", "is-resolved": false },
  "DiamondsPromoPost": { "threadID": "403", "Subject": "Diamond bonus", "Message": "10% more diamonds.", "Date": "2026-12-07 00:00:00", "Link": "https://portal.example/store", "is-resolved": true },
  "RotationPromoPost": { "threadID": "404", "Subject": "Rotation", "Message": "New rotation.", "Date": "2026-12-06 00:00:00", "Link": "https://portal.example/store", "is-resolved": true },
  "MaintenancePost": [
    { "threadID": "501", "Subject": "Scheduled maintenance", "Message": "Down on Tuesday.", "Date": "2026-12-05 06:00:00", "Link": "https://portal.example/maintenance/501", "is-resolved": true },
    { "threadID": "502", "Subject": "Undated notice", "Message": "No date.", "Date": "", "Link": "https://portal.example/maintenance/502", "is-resolved": false }
  ],
  "CriticalUpdatePosts": [
    { "threadID": "601", "Subject": "Critical update", "Message": "Never shown.", "Date": "2026-12-13 00:00:00", "Link": "https://portal.example/601" }
  ]
}
