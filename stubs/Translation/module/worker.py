"""Stand-in for the translation module's model code. The "model" is model/model.bin, a word table
(one "russian<TAB>english" pair a line): each word is looked up without its punctuation and case,
unknown words are kept as they are, and every word of the phrase is one segment."""
import re


class Model:
    def __init__(self, table):
        self.table = table

    def word(self, token):
        match = re.match(r"^(\W*)(.*?)(\W*)$", token)
        lead, core, tail = match.groups()
        found = self.table.get(core.lower())
        if found is None:
            return token
        if core[:1].isupper():
            found = found[:1].upper() + found[1:]
        return lead + found + tail

    def translate(self, text):
        segments = [{"original": token, "text": self.word(token)} for token in text.split()]
        return " ".join(segment["text"] for segment in segments), segments


def load(path):
    table = {}
    with open(path, encoding="utf-8") as source:
        for line in source:
            if "\t" in line:
                russian, english = line.rstrip("\n").split("\t", 1)
                table[russian] = english
    return Model(table)
