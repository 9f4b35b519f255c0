// Welcome-page background: a small animated fire drawn on a 2D canvas.
let frame = 0;
let running = false;

export function initFireShader(canvasId) {
    const canvas = document.getElementById(canvasId);
    if (!canvas) return;
    const ctx = canvas.getContext("2d");
    const w = 160, h = 90;
    canvas.width = w;
    canvas.height = h;
    const heat = new Float32Array(w * h);
    const image = ctx.createImageData(w, h);
    running = true;
    const step = () => {
        if (!running) return;
        for (let x = 0; x < w; x++) heat[(h - 1) * w + x] = Math.random() * 1.2;
        for (let y = 0; y < h - 1; y++) {
            for (let x = 0; x < w; x++) {
                const below = (y + 1) * w;
                const sum = heat[below + x] + heat[below + ((x + w - 1) % w)] + heat[below + ((x + 1) % w)] + heat[Math.min(y + 2, h - 1) * w + x];
                heat[y * w + x] = Math.max(0, sum / 4.05 - 0.004);
            }
        }
        for (let i = 0; i < w * h; i++) {
            const t = Math.min(1, heat[i]);
            image.data[i * 4] = 255 * Math.min(1, t * 2);
            image.data[i * 4 + 1] = 255 * Math.max(0, t * 2 - 0.8);
            image.data[i * 4 + 2] = 255 * Math.max(0, t * 3 - 2.4);
            image.data[i * 4 + 3] = 255 * t;
        }
        ctx.putImageData(image, 0, 0);
        frame = requestAnimationFrame(step);
    };
    step();
}

export function stopFireShader() {
    running = false;
    cancelAnimationFrame(frame);
}
