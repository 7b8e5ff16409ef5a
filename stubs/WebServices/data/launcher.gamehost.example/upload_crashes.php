File uploaded successfully
