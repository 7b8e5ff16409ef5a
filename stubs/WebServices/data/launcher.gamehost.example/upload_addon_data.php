{"status":"success","message":"Addon data stored"}
