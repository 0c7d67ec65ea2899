"""Stand-in for the speech segmenter and recogniser. Blocks above the threshold are speech; a
phrase ends at the first silent block after it, and what was "recognised" is the blocks' text."""


class Segmenter:
    def __init__(self, threshold):
        self.threshold = threshold
        self.words = []

    def feed(self, level, text):
        """Returns the finished phrase when this block ends one, else None."""
        if level >= self.threshold and text:
            self.words.append(text.strip())
            return None
        phrase, self.words = " ".join(self.words), []
        return phrase or None
