[
  { "ThreadID": "401", "Subject": "Weekend sale", "Message": "Selected items\n\n30% off.", "Date": "2026-12-12 00:00:00", "Link": "https://portal.example/store/401", "Category": "64" },
  { "ThreadID": "403", "Subject": "Diamond bonus", "Message": "10% more diamonds.", "Date": "2026-12-01 00:00:00", "Link": "https://portal.example/store/403", "Category": "100" }
]
