SUCCESS: addons stored
