-- Quest Helper: stand-in sample addon
QuestHelper = { version = "1.0" }
