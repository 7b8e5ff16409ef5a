{
  "PatchNotes": [
    {
      "ID": 102,
      "Date": "2026-12-10 10:00:00",
      "featured_image_url": "https://launcher.example/images/patch-2.png",
      "Link": "https://portal.example/patchnotes/102",
      "PatchInfo": "1.0.0.2",
      "Title": "Patch 1.0.0.2",
      "Subtitle": "Balance changes and fixes"
    },
    {
      "ID": 101,
      "Date": "2026-11-28 09:30:00",
      "featured_image_url": "https://launcher.example/images/patch-1.png",
      "Link": "https://portal.example/patchnotes/101",
      "PatchInfo": "1.0.0.1",
      "Title": "Patch 1.0.0.1",
      "Subtitle": "New dungeon and quality of life"
    }
  ],
  "Announcements": [
    {
      "ID": 201,
      "Date": "2026-12-12 18:00:00",
      "Link": "https://portal.example/news/201",
      "featured_image_url": "https://launcher.example/images/news-1.png",
      "Title": "Winter festival begins",
      "Message": "Snow has reached the capital. Join the festival until January."
    },
    {
      "ID": 202,
      "Date": "2026-12-05 12:00:00",
      "Link": "https://portal.example/news/202",
      "featured_image_url": "https://launcher.example/images/news-2.png",
      "Title": "Server merge completed",
      "Message": "The merge finished on schedule. Thank you for your patience."
    },
    {
      "ID": 203,
      "Date": "2026-11-20 15:00:00",
      "Link": "https://portal.example/news/203",
      "featured_image_url": "https://launcher.example/images/news-3.png",
      "Title": "Community contest winners",
      "Message": "See the screenshots that won this month's contest."
    }
  ],
  "EventPost": {
    "threadID": "301",
    "Subject": "Double experience weekend",
    "Image": "https://launcher.example/images/event-1.png",
    "Message": "All experience gains are doubled from Friday to Sunday.",
    "Date": "2026-12-11 08:00:00",
    "Link": "https://portal.example/events/301",
    "is-resolved": false,
    "additional_events": [
      {
        "threadID": "302",
        "Subject": "Guild siege tournament",
        "Image": "https://launcher.example/images/event-2.png",
        "Message": "Sign up your guild for the tournament.",
        "Date": "2026-12-09 20:00:00",
        "Link": "https://portal.example/events/302",
        "is-resolved": false
      }
    ]
  },
  "WeekendPromoPost": {
    "threadID": "401",
    "Subject": "Weekend sale",
    "Message": "Selected items 30% off this weekend.",
    "Date": "2026-12-12 00:00:00",
    "Link": "https://portal.example/store",
    "is-resolved": false
  },
  "HappyHourPost": {
    "threadID": "402",
    "Subject": "Happy hour",
    "Message": "Bonus drops between 18:00 and 20:00.",
    "Date": "2026-12-08 18:00:00",
    "Link": "https://portal.example/store",
    "is-resolved": true
  },
  "DiamondsPromoPost": {
    "threadID": "403",
    "Subject": "Diamond bonus",
    "Message": "10% more diamonds on every top-up.",
    "Date": "2026-12-01 00:00:00",
    "Link": "https://portal.example/store",
    "is-resolved": true
  },
  "RotationPromoPost": {
    "threadID": "404",
    "Subject": "Item shop rotation",
    "Message": "New costumes in the shop.",
    "Date": "2026-12-07 00:00:00",
    "Link": "https://portal.example/store",
    "is-resolved": true
  },
  "MaintenancePost": [
    {
      "threadID": "501",
      "Subject": "Scheduled maintenance",
      "Message": "The servers are down for maintenance on Tuesday 06:00-08:00 UTC.",
      "Date": "2026-12-02 06:00:00",
      "Link": "https://portal.example/maintenance/501",
      "is-resolved": true
    }
  ],
  "CriticalUpdatePosts": [
    {
      "threadID": "601",
      "Subject": "Client hotfix",
      "Message": "A hotfix was deployed.",
      "Date": "2026-11-30 10:00:00",
      "Link": "https://portal.example/news/601"
    }
  ]
}
