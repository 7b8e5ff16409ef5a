[
  { "image": "https://launcher.example/images/event-1.png", "ThreadID": "301", "Subject": "Double experience weekend", "Message": "All experience gains are doubled.", "Date": "2026-12-11 08:00:00", "Link": "https://portal.example/events/301" },
  { "image": "", "ThreadID": "302", "Subject": "Guild siege tournament", "Message": "Sign up your guild.", "Date": "2026-12-09 20:00:00", "Link": "https://portal.example/events/302" }
]
