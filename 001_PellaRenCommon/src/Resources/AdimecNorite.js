// Default camera configuration script (2592x2048), which Coaxlink writes to the app folder and
// runs on each camera through the grabber's runScript. The product's Adimec Norite settings are not
// part of this source: the script sets nothing, and the program's own feature settings apply.
