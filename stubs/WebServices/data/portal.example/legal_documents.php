[
  {"docId": "terms-of-service", "updateDate": "2026-11-01", "isUpdated": true},
  {"docId": "privacy-policy", "updateDate": "2026-06-15", "isUpdated": false}
]
