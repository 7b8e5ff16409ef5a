-- Stand-in game settings of the character Hero (see stubs/GameFolder/make-game-folder.sh)
ChatFrameSettings = { fontSize = 14, showTimestamps = true }
ActionBarSettings = { lockBars = false, barCount = 2 }
