// The 3D preview page. Both hosts talk to it in JSON messages:
//   in:  load { id, extension, url, bytes?, thumbnail? }, clear { id }, wheel { x, y, delta }, fit
//   out: ready, loaded { id }, thumbnail { id, png }, error { id, message }; index.html sends
//        initError { message } when this module cannot start
// The preview (MainWindow) sends a url that its WebResourceRequested handler serves; the thumbnail
// decoder sends the file itself as base64 in `bytes` and wants a PNG data URL back.
import * as THREE from 'three';
import { OrbitControls } from 'three/addons/controls/OrbitControls.js';
import { OBJLoader } from 'three/addons/loaders/OBJLoader.js';
import { FBXLoader } from 'three/addons/loaders/FBXLoader.js';
import { STLLoader } from 'three/addons/loaders/STLLoader.js';

const host = window.chrome?.webview;
const post = message => host?.postMessage(message);
const background = new THREE.Color(0x1d1e3b);

const renderer = new THREE.WebGLRenderer({ antialias: true, alpha: true });
renderer.setPixelRatio(window.devicePixelRatio);
renderer.setSize(window.innerWidth, window.innerHeight);
document.body.appendChild(renderer.domElement);

const scene = new THREE.Scene();
scene.background = background;
scene.add(new THREE.HemisphereLight(0xffffff, 0x444455, 1.2));
const camera = new THREE.PerspectiveCamera(45, window.innerWidth / Math.max(1, window.innerHeight), 0.01, 1000);
const light = new THREE.DirectionalLight(0xffffff, 1.5);
light.position.set(1, 2, 3);
camera.add(light);
scene.add(camera);

// The host takes the mouse wheel itself and forwards it as a wheel message, so the controls only
// rotate and pan.
const controls = new OrbitControls(camera, renderer.domElement);
controls.enableZoom = false;

let model = null;   // the object on show
let current = 0;    // id of the latest load or clear; a load that finishes after a newer one is dropped

function resize() {
  camera.aspect = window.innerWidth / Math.max(1, window.innerHeight);
  camera.updateProjectionMatrix();
  renderer.setSize(window.innerWidth, window.innerHeight);
}
window.addEventListener('resize', resize);
renderer.setAnimationLoop(() => { controls.update(); renderer.render(scene, camera); });

function clear() {
  if (!model) return;
  scene.remove(model);
  model.traverse(node => {
    node.geometry?.dispose();
    for (const material of [node.material].flat()) {
      if (!material) continue;
      for (const value of Object.values(material)) if (value?.isTexture) value.dispose();
      material.dispose();
    }
  });
  model = null;
}

function fromBase64(text) {
  const binary = atob(text);
  const bytes = new Uint8Array(binary.length);
  for (let i = 0; i < binary.length; i++) bytes[i] = binary.charCodeAt(i);
  return bytes.buffer;
}

async function read(message) {
  if (message.bytes) return fromBase64(message.bytes);
  const response = await fetch(message.url);
  if (!response.ok) throw new Error(`файл не получен (${response.status})`);
  return response.arrayBuffer();
}

function parse(extension, data, url) {
  // Textures an FBX file names are looked up beside it, under the same host.
  const folder = url.slice(0, url.lastIndexOf('/') + 1);
  switch (extension) {
    case '.obj': return new OBJLoader().parse(new TextDecoder().decode(data));
    case '.fbx': return new FBXLoader().parse(data, folder);
    case '.stl': {
      const geometry = new STLLoader().parse(data);
      geometry.computeVertexNormals();   // many exporters write zero facet normals
      const material = geometry.hasColors
        ? new THREE.MeshStandardMaterial({ vertexColors: true })
        : new THREE.MeshStandardMaterial({ color: 0xc8c8d0 });
      return new THREE.Mesh(geometry, material);
    }
    default: throw new Error(`формат ${extension} не поддерживается`);
  }
}

// Centres the model at the origin and places the camera so its bounding sphere fills the view.
function fit() {
  if (!model) return;
  const sphere = new THREE.Box3().setFromObject(model).getBoundingSphere(new THREE.Sphere());
  const radius = sphere.radius || 1;
  const distance = radius / Math.sin(THREE.MathUtils.degToRad(camera.fov) / 2) * 1.1;
  controls.target.copy(sphere.center);
  camera.position.copy(sphere.center).add(new THREE.Vector3(1, 0.7, 1.4).normalize().multiplyScalar(distance));
  camera.near = distance / 1000;
  camera.far = distance * 100;
  camera.updateProjectionMatrix();
  controls.update();
}

// Zooms by the wheel delta (positive is towards the model) about the point under the cursor;
// x and y are fractions of the view.
function zoom(x, y, delta) {
  if (!model) return;
  const factor = Math.pow(0.999, delta);
  const ray = new THREE.Raycaster();
  ray.setFromCamera(new THREE.Vector2(x * 2 - 1, 1 - y * 2), camera);
  const plane = new THREE.Plane().setFromNormalAndCoplanarPoint(camera.getWorldDirection(new THREE.Vector3()), controls.target);
  const point = ray.ray.intersectPlane(plane, new THREE.Vector3()) ?? controls.target.clone();
  camera.position.sub(point).multiplyScalar(factor).add(point);
  controls.target.sub(point).multiplyScalar(factor).add(point);
  controls.update();
}

async function load(message) {
  const id = current = message.id;
  clear();
  try {
    const object = parse(message.extension, await read(message), message.url ?? '');
    if (id !== current) return;
    if (new THREE.Box3().setFromObject(object).isEmpty()) throw new Error('в файле нет геометрии');
    model = object;
    scene.add(model);
    resize();   // the thumbnail host sizes the view just before it sends the load
    fit();
    if (!message.thumbnail) { post({ type: 'loaded', id }); return; }
    // A thumbnail is one frame of the view as it is sized now, on a transparent background.
    scene.background = null;
    renderer.render(scene, camera);
    post({ type: 'thumbnail', id, png: renderer.domElement.toDataURL('image/png') });
    scene.background = background;
  } catch (error) {
    if (id === current) post({ type: 'error', id, message: 'Модель не прочитана: ' + (error?.message ?? error) });
  }
}

host?.addEventListener('message', event => {
  const message = event.data;
  if (message?.type === 'load') load(message);
  else if (message?.type === 'clear') { current = message.id; clear(); }
  else if (message?.type === 'wheel') zoom(message.x, message.y, message.delta);
  else if (message?.type === 'fit' || message?.kind === 'fit') fit();
});
post({ type: 'ready' });
