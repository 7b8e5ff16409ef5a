{
  "next_poll_seconds": 60
}
