Log uploaded successfully
