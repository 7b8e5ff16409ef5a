[
  {
    "ThreadID": "401",
    "Subject": "Weekend sale",
    "Message": "Selected items 30% off this weekend.",
    "Date": "2026-12-12 00:00:00",
    "Link": "https://portal.example/store",
    "Category": "64"
  },
  {
    "ThreadID": "402",
    "Subject": "Happy hour",
    "Message": "Bonus drops between 18:00 and 20:00.",
    "Date": "2026-12-08 18:00:00",
    "Link": "https://portal.example/store",
    "Category": "71"
  },
  {
    "ThreadID": "403",
    "Subject": "Diamond bonus",
    "Message": "10% more diamonds on every top-up.",
    "Date": "2026-12-01 00:00:00",
    "Link": "https://portal.example/store",
    "Category": "100"
  }
]
