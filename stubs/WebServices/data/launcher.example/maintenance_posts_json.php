[
  {
    "ThreadID": "501",
    "Subject": "Scheduled maintenance",
    "Message": "The servers are down for maintenance on Tuesday 06:00-08:00 UTC.",
    "Date": "2026-12-02 06:00:00",
    "Link": "https://portal.example/maintenance/501",
    "is-resolved": true
  },
  {
    "ThreadID": "502",
    "Subject": "Emergency restart",
    "Message": "A short restart to fix a login issue.",
    "Date": "2026-11-25 14:00:00",
    "Link": "https://portal.example/maintenance/502",
    "is-resolved": true
  }
]
