{
  "status": "success",
  "message": "File uploaded successfully"
}
