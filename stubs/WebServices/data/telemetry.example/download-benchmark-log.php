{
  "status": "ok"
}
