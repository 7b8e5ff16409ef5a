-- Stand-in settings of the template's addon Quest Helper for the character Hero
QuestHelperSettings = { enabled = true, trackedQuests = { 1001, 1002 } }
