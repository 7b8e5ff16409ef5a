[
  { "ThreadID": "501", "Subject": "Scheduled maintenance", "Message": "Down on Tuesday.", "Date": "2026-12-02 06:00:00", "Link": "https://portal.example/maintenance/501", "is-resolved": true },
  { "ThreadID": "502", "Subject": "Emergency restart", "Message": "A short restart.", "Date": "2026-11-25 14:00:00", "Link": "https://portal.example/maintenance/502", "is-resolved": false }
]
