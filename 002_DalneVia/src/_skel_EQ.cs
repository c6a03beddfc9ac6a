// TEMPORARY placeholders (EaseFilter engine types, queue data types); each is deleted when its real type is written.
