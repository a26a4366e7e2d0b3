// Reads lines aloud with the browser's speech synthesis, in a voice of the language whose name
// contains one of voiceNames when the browser has one. Without voices, nothing is heard.
export function tts(lines, lang, voiceNames) {
    const synth = window.speechSynthesis;
    if (!synth) {
        return { stop() { }, pause() { }, resume() { } };
    }
    const voices = synth.getVoices().filter(v => v.lang.replace('_', '-') === lang);
    const voice = voices.find(v => voiceNames.some(n => v.name.includes(n))) ?? voices[0];

    synth.cancel();
    for (const line of lines) {
        if (!line.trim()) continue;
        const utterance = new SpeechSynthesisUtterance(line);
        utterance.lang = lang;
        if (voice) utterance.voice = voice;
        synth.speak(utterance);
    }

    return {
        stop() { synth.cancel(); },
        pause() { synth.pause(); },
        resume() { synth.resume(); }
    };
}
