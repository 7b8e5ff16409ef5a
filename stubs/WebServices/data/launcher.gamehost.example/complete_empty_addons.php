SUCCESS: request completed
